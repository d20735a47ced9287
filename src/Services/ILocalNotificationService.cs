/*
 * Contract for posting a local notification with a title and message text.
 */
namespace Lanvitra.Talnelor.Client.Services
{
    public interface ILocalNotificationService
    {
        void ShowNotification(string title, string message);
    }
}
