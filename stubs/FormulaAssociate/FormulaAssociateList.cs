/*
 * Stand-in for the formula suggestion engine of the maker, which these files don't hold. It is
 * plain: the word typed before the caret is looked up among the stored formula items
 * (FormulaItemRepository) whose LaTeX begins with it; the matches show in a small list under the
 * caret, the keys the editor forwards (Up, Down, Enter, Tab, Escape) move through it, and choosing
 * one publishes AssociateEvent, which MindMap.ReadAssociate inserts in place of the typed word.
 * A choice with the mouse also publishes SetFocusEvent, which gives the keyboard focus back to the
 * map. The map closes the list by passing no text (editing ended, the map clicked).
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Business.BusinessModel.Repository;
using Business.JsonData;
using Business.Model;
using Infrastucture;
using MindMath.Data;
using WPFMindControls.Node;

namespace MindNetForWPF.Stubs
{
    public class FormulaAssociateList
    {
        private readonly ListBox list = new ListBox { Focusable = false, MaxHeight = 200, MinWidth = 160 };
        private readonly Popup popup;
        private string word = "";

        public FormulaAssociateList(System.Windows.UIElement map)
        {
            popup = new Popup { Child = list, PlacementTarget = map, Placement = PlacementMode.Relative, StaysOpen = true };
            list.MouseDoubleClick += (s, e) =>
            {
                Choose();
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<WPFControls.EventNames.SetFocusEvent>().Publish(true);
            };
        }

        /// <summary>
        /// MindMap.ProgressAssociateTextEvent: lists the items for the text before the caret; inserts nothing itself
        /// </summary>
        public LatexInfo Progress(MindNormalNode node, AssociateTextInfo text, string structLatex)
        {
            word = text?.AssociateText?.Split(' ', '\t', '\r', '\n').LastOrDefault() ?? "";
            var items = word.Length == 0 ? new List<string>() : StoredLatex().Where(latex => latex.StartsWith(word)).Distinct().ToList();
            list.ItemsSource = items;
            list.SelectedIndex = 0;
            if (items.Any())
            {
                var caret = node.TextEditor.GetCompositionRect();
                popup.HorizontalOffset = caret.X;
                popup.VerticalOffset = caret.Bottom;
            }
            popup.IsOpen = items.Any();
            return null;
        }

        /// <summary>
        /// MindMap.SendEventToAssociateFormEvent: true when the key was used by the open list
        /// </summary>
        public bool SendKey(KeyEventArgs e)
        {
            if (!popup.IsOpen)
            {
                return false;
            }
            e.Handled = true;
            switch (e.Key)
            {
                case Key.Up:
                    list.SelectedIndex = System.Math.Max(0, list.SelectedIndex - 1);
                    return true;
                case Key.Down:
                    list.SelectedIndex = System.Math.Min(list.Items.Count - 1, list.SelectedIndex + 1);
                    return true;
                case Key.Enter:
                case Key.Tab:
                    Choose();
                    return true;
                case Key.Escape:
                    popup.IsOpen = false;
                    return true;
            }
            e.Handled = false;
            return false;
        }

        private void Choose()
        {
            popup.IsOpen = false;
            if (list.SelectedItem is string latex)
            {
                var associate = Associate.NewAssociate();
                associate.keyword = word;
                associate.latex = latex;
                associate.TextRange = new Range(0, word.Length);
                EventAggregatorRepository.GetInstance().eventAggregator.GetEvent<WPFControls.EventNames.AssociateEvent>().Publish(associate);
            }
        }

        private static IEnumerable<string> StoredLatex()
        {
            var items = new FormulaItemRepository();
            return new FormulaGroupRepository().GetAll().SelectMany(g => items.GetAllByGroupId(g.Identifier)).Select(i => i.key).Where(k => !string.IsNullOrEmpty(k));
        }
    }
}
