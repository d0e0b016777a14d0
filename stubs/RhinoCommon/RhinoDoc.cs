// Stand-in for RhinoCommon's Rhino.RhinoDoc: a document with a view table.
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; private set; }

        public ViewTable Views { get; } = new ViewTable();

        /// <summary>Host side: creates a document with one view and makes it the active document.</summary>
        public static RhinoDoc Create()
        {
            var doc = new RhinoDoc();
            doc.Views.Add(new Display.RhinoView());
            ActiveDoc = doc;
            return doc;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        readonly System.Collections.Generic.List<Display.RhinoView> _views = new System.Collections.Generic.List<Display.RhinoView>();

        public Display.RhinoView ActiveView { get; private set; }

        public void Add(Display.RhinoView view)
        {
            _views.Add(view);
            if (ActiveView == null) ActiveView = view;
        }
    }
}
