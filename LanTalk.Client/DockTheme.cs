/*
 * Gives DockPanelSuite one object that builds every themed part of a dock panel, and only the
 * document tab strip does real work. Strip lays the tabs out in a single row from the left, sizing
 * each one to its caption text. It uses those rectangles both to paint and to answer hit tests, so
 * ArrangeTabs runs before either. Captions and auto-hide strips measure zero height. The outline
 * and indicators used while dragging have no size and match no dock target.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using WeifenLuo.WinFormsUI.Docking;

namespace LanTalk.Client
{
    /// <summary>
    /// DockPanelSuite 3.x shows no content without a theme: the plainest one, whose document strip
    /// draws the tab captions and switches tabs. Docking by dragging is off in MainFrm, so captions,
    /// auto-hide strips, outlines and indicators are left empty.
    /// </summary>
    public class DockTheme : ThemeBase
    {
        /// <summary>
        /// Every factory slot gets the same Factory instance, but each Create method returns a
        /// fresh part, so panes never share controls.
        /// </summary>
        public DockTheme()
        {
            Factory factory = new Factory();
            Extender.DockPaneStripFactory = factory;
            Extender.DockPaneCaptionFactory = factory;
            Extender.DockWindowFactory = factory;
            Extender.AutoHideStripFactory = factory;
            Extender.AutoHideWindowFactory = factory;
            Extender.DockPaneSplitterControlFactory = factory;
            Extender.WindowSplitterControlFactory = factory;
            Extender.DockOutlineFactory = factory;
            Extender.DockIndicatorFactory = factory;
            Extender.PaneIndicatorFactory = factory;
            Extender.PanelIndicatorFactory = factory;
        }

        /// <summary>
        /// One class serves all eleven factory interfaces, since each asks only for a Create
        /// method; the two CreateSplitterControl overloads differ by parameter type.
        /// </summary>
        private class Factory : DockPanelExtender.IDockPaneStripFactory, DockPanelExtender.IDockPaneCaptionFactory,
            DockPanelExtender.IDockWindowFactory, DockPanelExtender.IAutoHideStripFactory,
            DockPanelExtender.IAutoHideWindowFactory, DockPanelExtender.IDockPaneSplitterControlFactory,
            DockPanelExtender.IWindowSplitterControlFactory, DockPanelExtender.IDockOutlineFactory,
            DockPanelExtender.IDockIndicatorFactory, DockPanelExtender.IPaneIndicatorFactory,
            DockPanelExtender.IPanelIndicatorFactory
        {
            public DockPaneStripBase CreateDockPaneStrip(DockPane pane)
            {
                return new Strip(pane);
            }

            public DockPaneCaptionBase CreateDockPaneCaption(DockPane pane)
            {
                return new Caption(pane);
            }

            public DockWindow CreateDockWindow(DockPanel dockPanel, DockState dockState)
            {
                return new Window(dockPanel, dockState);
            }

            public AutoHideStripBase CreateAutoHideStrip(DockPanel panel)
            {
                return new AutoHideStrip(panel);
            }

            public DockPanel.AutoHideWindowControl CreateAutoHideWindow(DockPanel panel)
            {
                return new DockPanel.AutoHideWindowControl(panel);
            }

            public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane)
            {
                return new DockPane.SplitterControlBase(pane);
            }

            /// <summary>
            /// Returns a bare SplitterBase; the host is not used.
            /// </summary>
            public SplitterBase CreateSplitterControl(ISplitterHost host)
            {
                return new SplitterBase();
            }

            public DockOutlineBase CreateDockOutline()
            {
                return new Outline();
            }

            public DockPanel.DockDragHandler.DockIndicator CreateDockIndicator(DockPanel.DockDragHandler dockDragHandler)
            {
                return new DockPanel.DockDragHandler.DockIndicator(dockDragHandler);
            }

            public DockPanel.IPaneIndicator CreatePaneIndicator(ThemeBase theme)
            {
                return new Indicator();
            }

            public DockPanel.IPanelIndicator CreatePanelIndicator(DockStyle style, ThemeBase theme)
            {
                return new Indicator();
            }
        }

        /// <summary>
        /// The document tabs: a caption per content, the active one highlighted; a click activates.
        /// </summary>
        private class Strip : DockPaneStripBase
        {
            public Strip(DockPane pane) : base(pane)
            {
                // Double buffering, with all painting in WM_PAINT, keeps Clear and the tab drawing
                // from flickering; ResizeRedraw repaints the whole strip on every resize.
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            }

            protected override int MeasureHeight()
            {
                // One line of text plus 8 pixels of padding, e.g. a 13-pixel font gives a 21-pixel
                // strip.
                return Font.Height + 8;
            }

            /// <summary>
            /// Tabs are never scrolled, so there is nothing to bring into view.
            /// </summary>
            protected override void EnsureTabVisible(IDockContent content)
            {
            }

            protected override int HitTest(Point point)
            {
                // Rebuilds the rectangles first, since a tab added or renamed since the last paint
                // still has old or null bounds.
                ArrangeTabs();
                for (int i = 0; i < Tabs.Count; i++)
                    if (GetTabBounds(Tabs[i]).Contains(point))
                        return i;
                // -1 tells the base class the point lies on no tab.
                return -1;
            }

            public override GraphicsPath GetOutline(int index)
            {
                GraphicsPath path = new GraphicsPath();
                path.AddRectangle(RectangleToScreen(GetTabBounds(Tabs[index])));
                return path;
            }

            protected override Rectangle GetTabBounds(Tab tab)
            {
                // A tab not yet arranged has no rectangle and counts as empty, so it neither
                // paints nor takes clicks.
                return tab.Rectangle ?? Rectangle.Empty;
            }

            protected override void OnRefreshChanges()
            {
                // The library's focus tracking uses Windows hooks; suspending and resuming it makes
                // the active document follow the tab shown, clicked or shown by code, under Mono.
                DockPane.DockPanel.SuspendLayout(true);
                DockPane.DockPanel.ResumeLayout(true, true);
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                ArrangeTabs();
                // The whole strip is cleared each time, so closed tabs leave nothing behind.
                e.Graphics.Clear(SystemColors.Control);
                for (int i = 0; i < Tabs.Count; i++)
                {
                    Rectangle bounds = GetTabBounds(Tabs[i]);
                    // Only the active content gets the window-coloured fill; the others keep the
                    // control colour from Clear.
                    if (Tabs[i].Content == DockPane.ActiveContent)
                        e.Graphics.FillRectangle(SystemBrushes.Window, bounds);
                    // DrawRectangle covers width+1 by height+1 pixels, so one is taken off each
                    // side to keep the border inside its own tab.
                    e.Graphics.DrawRectangle(SystemPens.ControlDark, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
                    // This overload centres the caption in the tab rectangle.
                    TextRenderer.DrawText(e.Graphics, Tabs[i].Content.DockHandler.TabText, Font, bounds, SystemColors.ControlText);
                }
            }

            private void ArrangeTabs()
            {
                int x = 0;
                for (int i = 0; i < Tabs.Count; i++)
                {
                    // The width is the caption's text width plus 16, e.g. captions 40 and 60
                    // pixels wide give tabs at x 0–56 and 56–132.
                    int width = TextRenderer.MeasureText(Tabs[i].Content.DockHandler.TabText, Font).Width + 16;
                    Tabs[i].Rectangle = new Rectangle(x, 0, width, Height);
                    x += width;
                }
            }
        }

        private class Caption : DockPaneCaptionBase
        {
            public Caption(DockPane pane) : base(pane)
            {
            }

            protected override int MeasureHeight()
            {
                // Zero height hides pane captions entirely.
                return 0;
            }
        }

        private class Window : DockWindow
        {
            public Window(DockPanel dockPanel, DockState dockState) : base(dockPanel, dockState)
            {
            }
        }

        private class AutoHideStrip : AutoHideStripBase
        {
            public AutoHideStrip(DockPanel panel) : base(panel)
            {
            }

            protected override int MeasureHeight()
            {
                // With zero height, no hit and empty bounds, the auto-hide strip takes no room and
                // never reports a tab under the pointer.
                return 0;
            }

            protected override IDockContent HitTest(Point point)
            {
                return null;
            }

            protected override Rectangle GetTabBounds(Tab tab)
            {
                return Rectangle.Empty;
            }
        }

        private class Outline : DockOutlineBase
        {
            /// <summary>
            /// Showing and closing the drag outline draw nothing.
            /// </summary>
            protected override void OnShow()
            {
            }

            protected override void OnClose()
            {
            }
        }

        /// <summary>
        /// One zero-sized type serves as both pane and panel indicator; it only keeps the location,
        /// visibility and status the docking code assigns.
        /// </summary>
        private class Indicator : DockPanel.IPaneIndicator, DockPanel.IPanelIndicator
        {
            public Point Location { get; set; }
            public bool Visible { get; set; }
            public DockStyle Status { get; set; }
            public int Left { get { return Location.X; } }
            public int Top { get { return Location.Y; } }
            /// <summary>
            /// Right and Bottom equal Left and Top because Width and Height are zero.
            /// </summary>
            public int Right { get { return Left; } }
            public int Bottom { get { return Top; } }
            public int Width { get { return 0; } }
            public int Height { get { return 0; } }
            public Rectangle ClientRectangle { get { return Rectangle.Empty; } }
            public Rectangle Bounds { get { return new Rectangle(Location, Size.Empty); } }
            /// <summary>
            /// An empty path, so there is no shape to draw.
            /// </summary>
            public GraphicsPath DisplayingGraphicsPath { get; } = new GraphicsPath();

            public DockStyle HitTest(Point pt)
            {
                // Never reports a dock target under the point.
                return DockStyle.None;
            }
        }
    }
}
