// Stands in for Navisworks: the tools of the 3D view and the document's current tool.
using System;
using Autodesk.Navisworks.Api.Plugins;

namespace Autodesk.Navisworks.Api
{
    public enum Tool
    {
        None = 0,
        Select = 1,
        SelectBox = 2,
        RedlineFreehand = 200,
        RedlineLine = 201,
        RedlineLineString = 202,
        RedlineEllipse = 203,
        RedlineCloud = 204,
        RedlineArrow = 205,
        RedlineText = 206,
        RedlineErase = 207,
        RedlineTag = 208,
        RedlineCreatePen = RedlineFreehand,
        RedlineCreateLine = RedlineLine,
        RedlineCreateLineString = RedlineLineString,
        RedlineCreateEllipse = RedlineEllipse,
        RedlineCreateRevCloud = RedlineCloud,
        RedlineCreateArrow = RedlineArrow,
        RedlineCreateText = RedlineText,
        RedlineCreateMarker = RedlineTag,
        CustomToolPlugin = 700,
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public class DocumentTool
    {
        public Tool Value { get; set; } = Tool.Select;
        public ToolPlugin CustomToolPlugin { get; private set; }

        public event EventHandler<EventArgs> Changed;

        public void Set(Tool tool)
        {
            Value = tool;
            if (tool != Tool.CustomToolPlugin) CustomToolPlugin = null;
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public void SetCustomToolPlugin(ToolPlugin plugin)
        {
            CustomToolPlugin = plugin;
            Value = Tool.CustomToolPlugin;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
