using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using AvaloniaEdit;
using Bastion.App.Services;
using Bastion.App.ViewModels;

namespace Bastion.App.Views
{
    public partial class CodeEditorView : UserControl
    {
        private CodeEditorViewModel? _vm;
        private bool _syncing;

        public CodeEditorView()
        {
            InitializeComponent();

            // Tab key presses insert four spaces rather than a tab character.
            Editor.Options.ConvertTabsToSpaces = true;
            Editor.Options.IndentationSize = 4;
            Editor.Options.HighlightCurrentLine = true;

            // Keep the view model in step with typing.
            Editor.TextChanged += (_, _) =>
            {
                // The flag also blocks this handler while PullSource is writing the editor, so the
                // view model's value is not written back to itself.
                if (_vm is null || _syncing) return;
                _syncing = true;
                try
                {
                    _vm.SourceCode = Editor.Text ?? string.Empty;
                }
                finally
                {
                    _syncing = false;
                }
            };

            // The view model is assigned only once the control has a DataContext,
            // which can happen after construction.
            DataContextChanged += (_, _) => Attach(DataContext as CodeEditorViewModel);
        }

        private void Attach(CodeEditorViewModel? vm)
        {
            // Unhook the previous view model first so a replaced DataContext no longer drives this
            // editor.
            if (_vm is not null)
                _vm.PropertyChanged -= OnViewModelChanged;

            _vm = vm;
            if (_vm is null) return;

            _vm.PropertyChanged += OnViewModelChanged;

            // Pull as well as push: the view model may already hold its source
            // and language when it is attached, so no notification would fire.
            PullSource();
            PullLanguage();
        }

        private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CodeEditorViewModel.SourceCode))
            {
                // When the change came from typing, the editor already holds this text, so pulling
                // it back is skipped.
                if (!_syncing) PullSource();
            }
            else if (e.PropertyName == nameof(CodeEditorViewModel.SelectedLanguage))
            {
                PullLanguage();
            }
        }

        /// <summary>
        /// Copies the view model's source into the editor. The flag keeps the
        /// change from echoing straight back into the view model.
        /// </summary>
        private void PullSource()
        {
            // The equality check skips assigning identical text, which would reset the editor's
            // caret and undo history for no change.
            if (_vm is null || Editor.Text == _vm.SourceCode) return;
            _syncing = true;
            try
            {
                Editor.Text = _vm.SourceCode ?? string.Empty;
            }
            finally
            {
                _syncing = false;
            }
        }

        private void PullLanguage()
        {
            // A null language is passed through when no view model is attached; CodeHighlighting
            // decides what that yields.
            Editor.SyntaxHighlighting = CodeHighlighting.ForLanguage(_vm?.SelectedLanguage);
        }
    }
}
