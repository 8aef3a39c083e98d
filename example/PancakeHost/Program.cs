/*
 * Runs the Pancake plug-in outside Rhino's normal start-up. It creates a Rhino document, loads
 * Pancake.dll from the program's own folder through the Grasshopper component server, creates the
 * document editor and gives the active canvas a new document. With no arguments it shows the
 * editor. With --menu it finds a menu item by its text and clicks it once the editor is shown. Any
 * other first argument names a component, each further name=value;value argument sets one of its
 * inputs, and one solution runs. Outputs and runtime messages go to standard output, and a missing
 * plug-in, menu item, component or input gives exit code 2.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Geometry;

namespace PancakeHost
{
    /// <summary>
    /// Does the host's part: loads the plug-in as Grasshopper does, opens the editor so its start-up runs,
    /// then places one component, or clicks one menu item, or shows the editor.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // A Rhino document is created before the plug-in is loaded, passing null for the
            // template.
            RhinoDoc.Create(null);
            var plugin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pancake.dll");
            // LoadLibrary reports failure as false, and the host then stops with exit code 2
            // before any editor exists.
            if (!Instances.ComponentServer.LoadLibrary(plugin))
            {
                Console.Error.WriteLine("The plug-in did not load: " + plugin);
                return 2;
            }

            // The canvas is read from Instances only after the editor is created. Every later path
            // (showing, clicking or solving) works on the document added here.
            var editor = Instances.CreateDocumentEditor();
            Instances.ActiveCanvas.Document = Instances.DocumentServer.AddNewDocument();

            if (args.Length == 0)
            {
                Application.Run(editor);
                return 0;
            }

            // When --menu has no second argument, the search looks for an item whose text is the
            // empty string.
            if (args[0] == "--menu")
                return ClickMenu(editor, args.Length > 1 ? args[1] : "");

            // Any first argument other than --menu is taken as a component name, and the remaining
            // arguments are its inputs, in order.
            return RunComponent(args[0], args.Skip(1));
        }

        private static int ClickMenu(Form editor, string text)
        {
            // Ampersands are removed before comparing, so an item shown as &File matches File. The
            // first match in depth-first menu order wins.
            var item = AllItems(editor.MainMenuStrip.Items).FirstOrDefault(i => i.Text.Replace("&", "") == text);
            if (item == null)
            {
                Console.Error.WriteLine("No menu item: " + text + ". Items:");
                foreach (var i in AllItems(editor.MainMenuStrip.Items))
                    Console.Error.WriteLine("  " + i.Text);
                return 2;
            }

            // The click is deferred to the Shown event, so it runs inside the message loop that
            // Application.Run starts, after the editor is visible.
            editor.Shown += (s, e) => item.PerformClick();
            Application.Run(editor);
            return 0;
        }

        /// <summary>
        /// Yields each item before its drop-down children and recurses through nested menus, so the
        /// walk is depth-first in menu order.
        /// </summary>
        private static IEnumerable<ToolStripItem> AllItems(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                yield return item;
                if (item is ToolStripMenuItem menu)
                    foreach (var sub in AllItems(menu.DropDownItems))
                        yield return sub;
            }
        }

        private static int RunComponent(string name, IEnumerable<string> inputs)
        {
            // The result of EmitObject is used only when it is a component. Any other object, or
            // none, gives exit code 2.
            if (!(Instances.ComponentServer.EmitObject(name) is IGH_Component component))
            {
                Console.Error.WriteLine("No component: " + name);
                return 2;
            }

            var doc = Instances.ActiveCanvas.Document;
            // Adding the component to the canvas document is what lets the NewSolution call below
            // compute it.
            doc.AddObject(component, false);

            foreach (var input in inputs)
            {
                // Each argument is split at its first '='. The key before it matches an input's
                // Name or NickName, and the text after it holds one or more values separated by
                // ';'. For example, P=0,0,0;1,2,3 gives two point values for input P.
                var split = input.IndexOf('=');
                var key = input.Substring(0, split);
                var param = component.Params.Input.FirstOrDefault(p => p.Name == key || p.NickName == key);
                if (param == null)
                {
                    Console.Error.WriteLine("No input: " + key + ". Inputs: " + string.Join(", ", component.Params.Input.Select(p => $"{p.Name} ({p.NickName})")));
                    return 2;
                }

                var values = input.Substring(split + 1).Split(';').Select(v => Parse(param, v)).ToArray();
                // SetPersistentData taking an object array is looked up by reflection on the
                // parameter's runtime type. If no such method exists, the ?. skips the call.
                param.GetType().GetMethod("SetPersistentData", new[] { typeof(object[]) })?.Invoke(param, new object[] { values });
            }

            // One solution runs before the outputs are read. Output values come from volatile
            // data, flattened across all branches by AllData(true), with null items skipped.
            doc.NewSolution(false);

            foreach (var output in component.Params.Output)
                Console.WriteLine($"{output.NickName}: {string.Join("; ", output.VolatileData.AllData(true).Cast<object>().Select(g => g?.ToString()))}");
            // Messages are printed for every level in the enum's order, each prefixed with its
            // level name.
            foreach (GH_RuntimeMessageLevel level in Enum.GetValues(typeof(GH_RuntimeMessageLevel)))
                foreach (var message in component.RuntimeMessages(level))
                    Console.WriteLine($"{level}: {message}");
            return 0;
        }

        /// <summary>Turns text into a value of the kind the input takes.</summary>
        private static object Parse(IGH_Param param, string text)
        {
            // Local helper that reads comma-separated numbers with the invariant culture, so 1.5
            // parses the same under any locale.
            double[] Numbers() => text.Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
            // The parameter kind is matched by the short name of its type. Point uses the first
            // three numbers, and Line uses six, taken as start and end.
            switch (param.GetType().Name)
            {
                case "Param_Number":
                    return double.Parse(text, CultureInfo.InvariantCulture);
                case "Param_Integer":
                    return int.Parse(text, CultureInfo.InvariantCulture);
                case "Param_Boolean":
                    return bool.Parse(text);
                case "Param_Point":
                    var p = Numbers();
                    return new Point3d(p[0], p[1], p[2]);
                case "Param_Line":
                    var l = Numbers();
                    return new Line(new Point3d(l[0], l[1], l[2]), new Point3d(l[3], l[4], l[5]));
                default:
                    // Generic inputs take the kind the text reads as: a point, a line, a number, a boolean or text.
                    var parts = text.Split(',');
                    // Text with exactly 3 or 6 comma-separated numbers becomes a point or a line.
                    // For example, 1,2,3 gives Point3d(1,2,3), and 0,0,0,1,1,1 gives a line from
                    // the origin to (1,1,1).
                    if ((parts.Length == 3 || parts.Length == 6) && parts.All(n => double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                    {
                        var n = Numbers();
                        return parts.Length == 3 ? (object) new Point3d(n[0], n[1], n[2]) : new Line(n[0], n[1], n[2], n[3], n[4], n[5]);
                    }
                    // If the text is not a point or line, a single number is tried first, then
                    // true or false in any letter case, and otherwise the text comes back
                    // unchanged. So 2 arrives as a double, not an int.
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return number;
                    if (bool.TryParse(text, out var flag)) return flag;
                    return text;
            }
        }
    }
}
