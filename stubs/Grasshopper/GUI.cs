// Stand-in for Grasshopper: the editor window, its canvas, setting pages and gradients.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper.GUI
{
    /// <summary>The Grasshopper window: a main menu strip above a canvas that fills the rest.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Text = "Grasshopper";
            ClientSize = new Size(1000, 700);
            Canvas = new GH_Canvas { Dock = DockStyle.Fill };
            MainMenuStrip = new MenuStrip { Dock = DockStyle.Top };
            foreach (var name in new[] { "File", "Edit", "View", "Display", "Solution", "Help" })
                MainMenuStrip.Items.Add(new ToolStripMenuItem(name));
            Controls.Add(Canvas);
            Controls.Add(MainMenuStrip);
        }

        public GH_Canvas Canvas { get; }
    }

    /// <summary>A page of the settings dialog, found by the component server in loaded libraries.</summary>
    public interface IGH_SettingFrontend
    {
        string Category { get; }
        string Name { get; }
        IEnumerable<string> Keywords { get; }
        Control SettingsUI();
    }

    /// <summary>The slider control that number sliders draw.</summary>
    public class GH_Slider : Control
    {
    }
}

namespace Grasshopper.GUI.Canvas
{
    public delegate void GH_CanvasDocumentChangedEventHandler(GH_Canvas sender, GH_CanvasDocumentChangedEventArgs e);
    public delegate void GH_CanvasPaintEventHandler(GH_Canvas sender);

    /// <summary>Which part of the document the canvas shows: the point at its centre and the zoom factor.</summary>
    public class GH_Viewport
    {
        public float Zoom { get; set; } = 1f;
        public PointF MidPoint { get; set; }
    }

    public class GH_CanvasDocumentChangedEventArgs : EventArgs
    {
        public GH_CanvasDocumentChangedEventArgs(GH_Document oldDocument, GH_Document newDocument)
        {
            OldDocument = oldDocument;
            NewDocument = newDocument;
        }

        public GH_Document OldDocument { get; }
        public GH_Document NewDocument { get; }
    }

    /// <summary>The control that shows one document; it draws each object's nickname at its pivot.</summary>
    public class GH_Canvas : Control
    {
        private GH_Document _document;

        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(212, 208, 200);
        }

        public event GH_CanvasDocumentChangedEventHandler DocumentChanged;

        /// <summary>Raised while painting, after the objects are drawn; <see cref="Graphics"/> is in document space then.</summary>
        public event GH_CanvasPaintEventHandler CanvasPostPaintObjects;

        public GH_Viewport Viewport { get; } = new GH_Viewport();
        public Graphics Graphics { get; private set; }

        public GH_Document Document
        {
            get => _document;
            set
            {
                if (ReferenceEquals(_document, value)) return;
                var old = _document;
                _document = value;
                ActiveObject = null;
                DocumentChanged?.Invoke(this, new GH_CanvasDocumentChangedEventArgs(old, value));
                Invalidate();
            }
        }

        /// <summary>The object that currently takes the mouse (a pressed button, a dragged slider).</summary>
        public IGH_DocumentObject ActiveObject { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_document == null) return;
            Graphics = e.Graphics;
            try
            {
                Graphics.TranslateTransform(Width / 2f, Height / 2f);
                Graphics.ScaleTransform(Viewport.Zoom, Viewport.Zoom);
                Graphics.TranslateTransform(-Viewport.MidPoint.X, -Viewport.MidPoint.Y);
                foreach (var obj in _document.Objects.ToList())
                {
                    var pivot = obj.Attributes?.Pivot ?? PointF.Empty;
                    Graphics.DrawString(obj.NickName ?? obj.Name ?? string.Empty, Font, Brushes.Black, pivot);
                }
                CanvasPostPaintObjects?.Invoke(this);
            }
            finally
            {
                Graphics = null;
            }
        }
    }
}

namespace Grasshopper.GUI.Gradient
{
    /// <summary>Kept only so that src/UI/Presenter.cs's using of this namespace resolves.</summary>
    public class GH_Gradient
    {
    }
}
