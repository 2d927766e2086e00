/*
 * Loads the add-in assembly through AddInLoader against a new application and checks that the
 * result is a Connect bound to that same application. It also checks that the ribbon XML names the
 * onLoad and update callbacks and that a label callback answers through the loader, then checks
 * that Shutdown clears the binding.
 */
using System.Linq;
using System.Xml.Linq;
using PowerPointHost;
using Xunit;

namespace EVNERIA.Tests.Shell
{
    public class AddInLoadTests
    {
        [Fact]
        public void HostLoader_FindsConnectByProgId_RunsStartup_AndGetsTheRibbon()
        {
            var app = TestSlide.NewApp();
            var loader = AddInLoader.Load(app, typeof(Connect).Assembly.Location);
            var connect = Assert.IsType<Connect>(loader.AddIn);
            try
            {
                Assert.Same(app, connect.Application);
                var ribbon = XDocument.Parse(loader.RibbonXml);
                Assert.Equal("Ribbon_OnLoad", (string)ribbon.Root.Attribute("onLoad"));
                Assert.Contains(ribbon.Descendants(), e => (string)e.Attribute("onAction") == "OnCheckUpdateClick");
                Assert.NotNull(loader.Call("Ribbon_GetLocalizedLabel", new RibbonControl("btnCheckUpdate", null, null)));
            }
            finally
            {
                loader.Shutdown();
            }

            // This runs after the finally block, so it checks the state left once Shutdown has
            // completed.
            Assert.Null(connect.Application);
        }
    }
}
