/*
 * Checks JsonHelper and TaldeniaHtmlTextWriter. JsonHelper must round-trip nested dictionaries,
 * lists, dates and nulls, including a raw JSON post body read through a hosted site.
 * TaldeniaHtmlTextWriter must write tags without their empty-valued attributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TelnoTia.Db.Web;
using Xunit;

namespace TelnoTia.Db.Tests
{
    /// <summary>
    /// xUnit does not run classes in the same collection in parallel, so this site does not overlap
    /// other AspNetHost tests.
    /// </summary>
    [Collection("AspNetHost")]
    public class WebTests
    {
        [Fact]
        public void W15_Json_RoundTrip()
        {
            var date = new DateTime(2024, 3, 15, 10, 30, 0, DateTimeKind.Utc);
            var data = new Dictionary<string, object>
            {
                { "Name", "Тест" }, { "Count", 5L }, { "When", date }, { "Empty", null },
                { "List", new List<object> { 1L, "a", new Dictionary<string, object> { { "X", true } } } }
            };
            var json = JsonHelper.Serialize(data);
            // Dates serialize in the escaped \/Date( form.
            Assert.Contains("\\/Date(", json);

            var back = JsonHelper.Deserialize(json);
            Assert.Equal("Тест", back["Name"]);
            // Whole numbers come back as long, so 5L matches where int 5 would not.
            Assert.Equal(5L, back["Count"]);
            // Converting to UTC before comparing keeps the check independent of the DateTimeKind
            // the parsed value carries.
            Assert.Equal(date, ((DateTime)back["When"]).ToUniversalTime());
            Assert.Null(back["Empty"]);
            var list = Assert.IsType<List<object>>(back["List"]);
            Assert.Equal(new object[] { 1L, "a" }, list.GetRange(0, 2));
            Assert.Equal(true, Assert.IsType<Dictionary<string, object>>(list[2])["X"]);

            var any = Assert.IsType<List<object>>(JsonHelper.DeserializeJson("[null, {\"a\": [2]}]"));
            Assert.Null(any[0]);
            Assert.Equal(new List<object> { 2L }, ((Dictionary<string, object>)any[1])["a"]);
            // An empty string deserializes to null.
            Assert.Null(JsonHelper.Deserialize(""));

            // a raw JSON body with no '=', as $.post(url, JSON.stringify(data)) sends it, read on the hosted ASP.NET runtime
            var host = RouteTests.StartSite(out var site);
            try
            {
                Assert.Equal("200 Name=Plan,Count=5", RouteTests.Within(() => host.Get("Json.ashx", "{\"Name\":\"Plan\",\"Count\":5}")));
            }
            finally
            {
                // Stopping in finally releases the site even when the assertion throws.
                RouteTests.StopSite(host, site);
            }
        }

        [Fact]
        public void W15_HtmlTextWriter_WritesTagsWithNonEmptyAttributes()
        {
            var sw = new StringWriter();
            var writer = new TaldeniaHtmlTextWriter(sw);
            writer.WriteTag("div", "box", "d1", new KeyValuePair<string, string>("title", "t"), new KeyValuePair<string, string>("data-x", ""));
            writer.WriteCloseTag("div");
            var html = sw.ToString();
            // Extra attributes come before class and id, and the empty data-x value is left out.
            Assert.Contains("<div title=\"t\" class=\"box\" id=\"d1\">", html);
            Assert.DoesNotContain("data-x", html);
            Assert.Contains("</div>", html);
        }
    }
}
