// Stand-in host (plays PowerPoint): the IRibbonControl handed to each ribbon callback.
using NetOffice.OfficeApi;

namespace PowerPointHost
{
    public sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id, string tag, object context)
        {
            Id = id;
            Tag = tag;
            Context = context;
        }

        public string Id { get; }
        public string Tag { get; }
        public object Context { get; }
    }
}
