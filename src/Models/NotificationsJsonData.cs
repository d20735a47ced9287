/*
 * Holds the on/off flag and the counts deserialized from the portal page's getNotifications()
 * result.
 */
namespace Lanvitra.Talnelor.Client.Models;

public class NotificationsJsonData
{
    public bool IsEnable { get; set; }
    public int Notifications { get; set; }
    public int Tickets { get; set; }
    public int Announcements { get; set; }
}
