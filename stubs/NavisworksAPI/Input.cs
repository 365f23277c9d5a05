// Stand-in for the Navisworks API: command, input and render plugins, the ribbon attributes, key
// modifiers, and the overlay graphics a render plugin draws with (drawing is recorded, not shown).
using System;

namespace Autodesk.Navisworks.Api
{
    [Flags]
    public enum KeyModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }

    public class TextFontInfo
    {
        public TextFontInfo(string faceName, double height, int weight, bool italic, bool underline)
        {
            FaceName = faceName; Height = height; Weight = weight; Italic = italic; Underline = underline;
        }
        public string FaceName { get; }
        public double Height { get; }
        public int Weight { get; }
        public bool Italic { get; }
        public bool Underline { get; }
    }

    public class TextExtents2D
    {
        internal TextExtents2D(BoundingBox2D bounds) { Bounds = bounds; }
        public BoundingBox2D Bounds { get; }
    }

    /// <summary>What a render plugin draws on (the stand-in draws nothing).</summary>
    public class Graphics
    {
        public Graphics(int windowWidth, int windowHeight) { WindowWidth = windowWidth; WindowHeight = windowHeight; }
        public int WindowWidth { get; }
        public int WindowHeight { get; }
        /// <summary>
        /// These calls draw nothing in this stub, whereas Navisworks draws into the view between
        /// the window-context calls.
        /// </summary>
        public void BeginWindowContext() { }
        public void EndWindowContext() { }
        public void Color(Color color, double alpha) { }
        public void Circle(Point2D center, double radius, bool filled) { }
        public bool CanRenderText2D(TextFontInfo font, string text) => !string.IsNullOrEmpty(text);

        /// <summary>An estimate: each character takes about half the font height.</summary>
        public TextExtents2D Text2DExtents(TextFontInfo font, string text) =>
            new TextExtents2D(new BoundingBox2D(new Point2D(0, 0), new Point2D(text.Length * font.Height * 0.55, font.Height)));

        public void Text2D(TextFontInfo font, string text, Point2D position, double rotation, double alignment) { }
    }
}

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RibbonLayoutAttribute : Attribute
    {
        public RibbonLayoutAttribute(string resourceName) { ResourceName = resourceName; }
        public string ResourceName { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RibbonTabAttribute : Attribute
    {
        public RibbonTabAttribute(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(string id) { Id = id; }
        public string Id { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
        public string Icon { get; set; }
        public string LargeIcon { get; set; }
    }

    public abstract class CommandHandlerPlugin : Plugin
    {
        public abstract int ExecuteCommand(string name, params string[] parameters);
        public virtual bool TryShowCommandHelp(string name) => false;
    }

    /// <summary>Receives the 3D view's keys and mouse while loaded; returning true consumes the event.</summary>
    public abstract class InputPlugin : Plugin
    {
        public virtual bool KeyDown(View view, KeyModifiers modifier, ushort key, double timeOffset) => false;
        public virtual bool KeyUp(View view, KeyModifiers modifier, ushort key, double timeOffset) => false;
        public virtual bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset) => false;
        public virtual bool MouseDrag(View view, KeyModifiers modifiers, int x, int y, double timeOffset) => false;
        public virtual bool MouseUp(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset) => false;
    }

    public abstract class RenderPlugin : Plugin
    {
        public virtual void Render(View view, Graphics graphics) { }
        public virtual void OverlayRender(View view, Graphics graphics) { }
    }

    public class InputPluginRecord : PluginRecord
    {
        internal InputPluginRecord(Type type) : base(type) { }
        public new InputPlugin LoadPlugin() => (InputPlugin)base.LoadPlugin();
    }

    public class RenderPluginRecord : PluginRecord
    {
        internal RenderPluginRecord(Type type) : base(type) { }
    }
}
