/*
 * Finds the checker configurations and report actions by reflection and puts them in a drop-down
 * and a row of buttons. Changing the configuration runs its checkers again on the active document.
 * The results array feeds the grid, and each action button is enabled from the results and the
 * selected row. Results and SelectedObjects are exposed through the report interface for the
 * actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Pancake.Interfaces;
using Pancake.Modules.PortabilityChecker;
using Pancake.Modules.PortabilityCheckerActions;

namespace Pancake.UI.EtoForms
{
    /// <summary>
    /// Runs the checkers of the chosen configuration on the active document, lists what they find
    /// and offers the report actions.
    /// </summary>
    internal class FormPortabilityReport : Form, IFormPortabilityReport
    {
        private readonly DropDown _configurations = new DropDown();
        private readonly GridView<ResultEntry> _grid = new GridView<ResultEntry>();
        /// <summary>
        /// Pairs each action with its button so UpdateActions can set every button's Enabled state
        /// again.
        /// </summary>
        private readonly List<(IPortabilityCheckerAction Action, Button Button)> _actions =
            new List<(IPortabilityCheckerAction, Button)>();

        /// <summary>
        /// Starts empty, so it is never null before the first analysis.
        /// </summary>
        public ResultEntry[] Results { get; private set; } = new ResultEntry[0];

        /// <summary>
        /// Rows whose ObjectId is Guid.Empty are left out, so only real object ids are returned.
        /// </summary>
        public IEnumerable<Guid> SelectedObjects
            => _grid.SelectedItems.Select(entry => entry.ObjectId).Where(id => id != Guid.Empty);

        public FormPortabilityReport()
        {
            Title = "Portability report";
            ClientSize = new Size(700, 450);

            _configurations.ItemTextBinding = Binding.Property((IPortabilityCheckerConfiguration c) => c.Name);
            _configurations.DataStore = Configurations;
            // Selecting the first configuration before the handler is attached runs no analysis
            // here; the constructor's last step runs it once.
            _configurations.SelectedIndex = 0;
            _configurations.SelectedIndexChanged += (sender, e) => RefreshContent();

            AddColumn("Section", entry => entry.Section);
            AddColumn("Name", entry => entry.Name);
            AddColumn("Description", entry => entry.Description);
            _grid.SelectionChanged += (sender, e) => UpdateActions();

            var buttons = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 5 };
            foreach (var action in Actions)
            {
                var button = new Button { Text = action.ButtonText };
                // The action gets the form itself, so it can read Results or call RefreshContent,
                // and gets the selected row, which may be null.
                button.Click += (sender, e) => action.DoAction(this, _grid.SelectedItem);
                _actions.Add((action, button));
                buttons.Items.Add(button);
            }

            Content = new StackLayout
            {
                Padding = new Padding(10),
                Spacing = 5,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { _configurations, new StackLayoutItem(_grid, true), buttons }
            };
            // Runs last, after the buttons exist, so UpdateActions can set their states from the
            // first results.
            RefreshContent();
        }

        private void AddColumn(string header, Func<ResultEntry, string> value)
        {
            _grid.Columns.Add(new GridColumn
            {
                HeaderText = header,
                AutoSize = true,
                DataCell = new TextBoxCell { Binding = Binding.Delegate(value) }
            });
        }

        /// <summary>
        /// The configurations of the plug-in that are not hidden.
        /// </summary>
        private static List<IPortabilityCheckerConfiguration> Configurations => CreateAll<IPortabilityCheckerConfiguration>()
            .Where(c => !c.Hidden).ToList();

        /// <summary>
        /// Sorted by Order, so the button row follows each action's Order value.
        /// </summary>
        private static List<IPortabilityCheckerAction> Actions => CreateAll<IPortabilityCheckerAction>()
            .OrderBy(a => a.Order).ToList();

        /// <summary>
        /// Only types with a public parameterless constructor are created, and each call makes
        /// fresh instances.
        /// </summary>
        private static IEnumerable<T> CreateAll<T>() => typeof(FormPortabilityReport).Assembly.GetTypes()
            .Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null)
            .Select(t => (T)Activator.CreateInstance(t));

        /// <summary>
        /// Every entry the configuration's checkers give for the document, checker by checker.
        /// </summary>
        private static ResultEntry[] Analyze(GH_Document doc, IPortabilityCheckerConfiguration configuration)
            => configuration.Checkers.SelectMany(checker => checker.AnalyzeDocument(doc)).ToArray();

        /// <summary>
        /// A button needs ShouldEnable to pass on all results. Then either the action needs no
        /// selection, or a row is selected and passes ShouldEnableOnSelection. For example, with no
        /// row selected, only actions with SelectionNotRequired can be enabled.
        /// </summary>
        private static bool IsActionEnabled(IPortabilityCheckerAction action, ResultEntry[] results, ResultEntry selected)
            => action.ShouldEnable(results) &&
               (action.SelectionNotRequired || (selected != null && action.ShouldEnableOnSelection(selected)));

        public void RefreshContent()
        {
            var doc = Instances.ActiveCanvas?.Document;
            var configuration = _configurations.SelectedValue as IPortabilityCheckerConfiguration;
            // With no open document or no configuration selected, the grid is emptied instead of
            // analysed.
            Results = doc == null || configuration == null ? new ResultEntry[0] : Analyze(doc, configuration);
            _grid.DataStore = Results;
            UpdateActions();
        }

        private void UpdateActions()
        {
            foreach (var (action, button) in _actions)
                button.Enabled = IsActionEnabled(action, Results, _grid.SelectedItem);
        }
    }
}
