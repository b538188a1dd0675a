/*
 * Checks ClientInfoService and the change-set types. The client registry derives a type from an
 * id's prefix and raises added and changed events. The request's client id comes from the query,
 * then the header, then the cookie. TagChangedEventArgs features are found by exact name, and a
 * TagValueChanged copy keeps its values.
 */
using Microsoft.AspNetCore.Http;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Unit.RuntimeValue.Abstractions.Tests;

public class ClientTests
{
    [Fact]
    public void Registry_TypesClientsByPrefix_AndRaisesEventsOnUpdates()
    {
        var service = new ClientInfoService();
        var events = new List<string>();
        service.ClientAdded += (_, e) => events.Add("added " + e.Info.Id);
        service.ClientChanged += (_, e) => events.Add("changed " + e.Info.Id);

        // A desktop_ prefix gives Desktop and browser_ gives Web, while an unknown prefix such as
        // kiosk_ becomes the type kiosk.
        Assert.Equal("Desktop", service.GetClientInfo("desktop_7").Type);
        Assert.Equal("Web", service.GetClientInfo("browser_2").Type);
        // Updating an id not seen before registers it first, hence added and then changed.
        service.UpdateClientIP("kiosk_3", "10.0.0.3");
        service.UpdateClientLogin("kiosk_3", "ann", "admin");

        var kiosk = service.GetClientInfo("kiosk_3");
        Assert.Equal(("kiosk", "10.0.0.3", "ann", "admin"), (kiosk.Type, kiosk.IP, kiosk.LoginUser, kiosk.LoginUserRole));
        Assert.NotNull(kiosk.LastLoginTime);
        Assert.Equal(3, service.GetAllClientInfo().Length);
        // A lookup of a new id raises added, and each update raises changed.
        Assert.Equal(["added desktop_7", "added browser_2", "added kiosk_3", "changed kiosk_3", "changed kiosk_3"], events);
    }

    [Fact]
    public void RequestClientId_PrefersQueryThenHeaderThenCookie()
    {
        static HttpContext Request(string? query, string? header, string? cookie)
        {
            var context = new DefaultHttpContext();
            if (query != null) context.Request.QueryString = new QueryString(query);
            if (header != null) context.Request.Headers["X-Client-Id"] = header;
            if (cookie != null) context.Request.Headers.Cookie = "clientId=" + cookie;
            return context;
        }

        // An empty query value still wins over header and cookie, while a blank header is passed
        // over for the cookie.
        Assert.Equal("", ClientInfoService.GetHttpContextClientId(Request("?clientId=", "h", "c")));
        Assert.Equal("h", ClientInfoService.GetHttpContextClientId(Request("?other=1", "h", "c")));
        Assert.Equal("c", ClientInfoService.GetHttpContextClientId(Request(null, " ", "c")));
        // With no source at all, the id is null.
        Assert.Null(ClientInfoService.GetHttpContextClientId(Request(null, null, null)));
    }

    [Fact]
    public void ChangeDetails_FindFeaturesByExactName_AndCopyKeepsValues()
    {
        var features = new Dictionary<string, object> { [TagChangedEventArgs.KnowFeatures.TraceId] = "t1", ["SIOT_ID"] = 7 };
        var args = new TagChangedEventArgs([], null!, DateTime.Now, features);
        var bare = new TagChangedEventArgs([], null!, DateTime.Now);

        Assert.Equal(("t1", (object)7), (args.TraceId, args.SIOTId));
        // Feature lookup is case-sensitive.
        Assert.Null(args.GetFeature("traceid"));
        Assert.Null(bare.GetFeature(TagChangedEventArgs.KnowFeatures.SIOTID));
        // The known feature names are exactly the two constants.
        Assert.Equal(["SIOT_ID", "traceId"], TagChangedEventArgs.KnowFeatures.KnowFeatureNames.Order());

        var change = new TagValueChanged("speed", new VariableValue { Value = 1 }, new VariableValue { Value = 2 });
        var copy = change.Copy();
        // The copy is equal but a distinct instance.
        Assert.Equal(change, copy);
        Assert.NotSame(change, copy);
    }
}
