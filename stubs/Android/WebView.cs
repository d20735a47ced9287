// Stand-in for Android's WebView: it loads pages over HTTP with AngleSharp, runs their scripts with
// AngleSharp.Js, keeps the history and raises the WebView's Navigating and Navigated as a phone does.
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Scripting;
using Jint;
using Jint.Native.Json;
using Microsoft.Maui.Handlers;

namespace Microsoft.Maui;

public class PhoneWebViewHandler() : WebViewHandler(
    new PropertyMapper<IWebView, PhoneWebViewHandler>
    {
        [nameof(IWebView.Source)] = (handler, view) => handler.Go(((UrlWebViewSource)view.Source).Url, WebNavigationEvent.NewPage)
    },
    new CommandMapper<IWebView, PhoneWebViewHandler>
    {
        [nameof(IWebView.Reload)] = (handler, _, _) => handler.Go(handler.url!, WebNavigationEvent.Refresh),
        [nameof(IWebView.GoBack)] = (handler, _, _) => handler.Go(handler.history[^1], WebNavigationEvent.Back),
        [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, _, request) =>
            ((EvaluateJavaScriptAsyncRequest)request!).SetResult(handler.Evaluate(((EvaluateJavaScriptAsyncRequest)request).Script))
    })
{
    static readonly HttpClient http = new();
    readonly IBrowsingContext browser = BrowsingContext.New(Configuration.Default.WithJs());
    readonly List<string> history = [];
    string? url;
    IDocument? document;

    protected override object CreatePlatformView() => browser;

    IHtmlAnchorElement[] Links => document?.QuerySelectorAll<IHtmlAnchorElement>("a[href]").ToArray() ?? [];

    /// <summary>
    /// The user's tap on link n (from 1) of the page. Where AngleSharp's stricter parser gives no Href, the
    /// link's own address goes on, as a phone's Chromium follows it.
    /// </summary>
    public void Tap(int n)
    {
        var links = Links;
        if (n >= 1 && n <= links.Length && links[n - 1] is var link)
            Go(string.IsNullOrEmpty(link.Href) ? link.GetAttribute("href")! : link.Href, WebNavigationEvent.NewPage);
    }

    /// <summary>What the screen shows of the page: its address, then its links numbered, with their targets.</summary>
    public string Describe() => document is null ? $"page: {url} (not available)" : string.Join("\n", Links
        .Select((link, i) => $"  [{i + 1}] {link.TextContent.Trim()} -> {link.Href}{(link.HasAttribute("target") ? " target=" + link.Target : "")}")
        .Prepend($"page: {document.Url}"));

    async void Go(string to, WebNavigationEvent how)
    {
        if (VirtualView.Navigating(how, to))
            return;
        if (how == WebNavigationEvent.NewPage && url is not null)
            history.Add(url);
        if (how == WebNavigationEvent.Back)
            history.RemoveAt(history.Count - 1);
        url = to;
        VirtualView.CanGoBack = history.Count > 0;
        var result = WebNavigationResult.Success;
        try
        {
            var html = await http.GetStringAsync(to);
            document = await browser.OpenAsync(response => response.Content(html).Address(to));
        }
        catch (Exception)
        {
            document = null;
            result = WebNavigationResult.Failure;
        }
        VirtualView.Navigated(how, to, result);
    }

    /// <summary>As Android's evaluateJavascript: the completion value JSON-encoded; undefined or an error gives "null".</summary>
    string Evaluate(string script)
    {
        try
        {
            var engine = browser.GetService<JsScriptingService>()!.GetOrCreateJint(document!);
            var json = new JsonSerializer(engine).Serialize(engine.Evaluate(script));
            return json.IsUndefined() ? "null" : json.ToString();
        }
        catch (Exception)
        {
            return "null";
        }
    }
}
