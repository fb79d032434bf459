using System;
using System.Runtime.InteropServices;

namespace QuaneTix
{
    /// <summary>Dieu khien PowerPoint qua automation (hoat dong ca khi app bi thu nho).</summary>
    internal static class Ppt
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string cls, string title);

        // Tim PowerPoint qua cua so PPTFrameClass roi mo dung Application entry.
        static dynamic App()
        {
            // The cheap window-class check runs first so GetActiveObject is only tried when a
            // PowerPoint frame exists; any COM failure is reported as null.
            if (FindWindow("PPTFrameClass", null) == IntPtr.Zero) return null;
            try { return Marshal.GetActiveObject("PowerPoint.Application"); }
            catch { return null; }
        }

        // Tra ve cua so trinh chieu dang chay (null neu chua trinh chieu).
        public static dynamic ShowWindow()
        {
            try
            {
                dynamic app = App();
                if (app == null) return null;
                dynamic wins = app.SlideShowWindows;
                // SlideShowWindows is a 1-based COM collection, so index 1 is the first running
                // show; Count 0 means nothing is being presented.
                if (wins != null && wins.Count > 0) return wins[1];
            }
            catch { }
            return null;
        }

        public static bool Do(string c)
        {
            try
            {
                dynamic show = ShowWindow();
                if (show == null)
                {
                    // With no show running only "start" can act; every other command reports false
                    // instead of touching an absent view.
                    if (c != "start") return false;
                    dynamic app = App();
                    // Chua trinh chieu: chay slideshow cua ban trinh bay dang mo.
                    if (app == null || app.Presentations.Count == 0) return false;
                    app.ActivePresentation.SlideShowSettings.Run();
                    return true;
                }
                dynamic vw = show.View;
                switch (c)
                {
                    case "next": vw.Next(); break;
                    case "prev": vw.Previous(); break;
                    case "first": vw.First(); break;
                    case "last": vw.Last(); break;
                    // State 3 and 4 are the black and white screens and 1 is running, so repeating
                    // the same command toggles back to the slides.
                    case "black": vw.State = vw.State == 3 ? 1 : 3; break;
                    case "white": vw.State = vw.State == 4 ? 1 : 4; break;
                    case "end": vw.Exit(); break;
                    // Unknown commands are ignored yet still return true because a show window was
                    // found.
                    default: break;
                }
                return true;
            }
            catch { return false; }
        }

        // slide hien tai + tong so + ghi chu (ghi chu la optional: loi thi bo qua)
        public static bool Info(out string name, out int slide, out int total, out string notes,
                                out IntPtr hwnd)
        {
            name = notes = ""; slide = total = 0; hwnd = IntPtr.Zero;
            try
            {
                dynamic show = ShowWindow();
                if (show == null) return false;
                name = (string)show.Presentation.Name;
                total = (int)show.Presentation.Slides.Count;
                // HWND comes back as an int, so it is widened through IntPtr's int constructor.
                hwnd = new IntPtr((int)show.HWND);            // handle cua so trinh chieu
                dynamic v = show.View;
                slide = (int)v.CurrentShowPosition;
                // Notes sit in placeholder 2 of the notes page; a slide without it throws here and
                // notes stays empty without failing the whole call.
                try { notes = (string)v.Slide.NotesPage.Shapes.Placeholders[2].TextFrame.TextRange.Text; }
                catch { }
                return true;
            }
            catch { return false; }
        }
    }
}
