/*
 * Represents a file or folder in a checkable tree, raising change notifications for binding, with
 * a three-state check that flows down to descendants and is recomputed up through ancestors.
 * Checking a folder sets every descendant to the same value; changing a node makes its parent
 * recount its children and repeat upward. Parent must be set, as AddChild does, for upward updates
 * to reach ancestors.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorsaNo.Models
{
    public class FileNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Null means partly checked: some descendants are checked and some are not.
        /// </summary>
        private bool? _isChecked = false;
        private bool _isExpanded;

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public string Name { get; set; } = "";
        public string FullPath { get; set; } = "";

        public bool IsDirectory { get; set; }
        public bool IsLeaf => !IsDirectory;

        public ObservableCollection<FileNode> Children { get; } = new();

        public bool? IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value)
                    return;

                _isChecked = value;
                OnPropertyChanged();

                // A null value is not pushed down, so the mixed state stays a summary of the
                // children.
                if (Children.Count > 0 && value.HasValue)
                {
                    foreach (var child in Children)
                        child.SetIsCheckedRecursive(value.Value);
                }

                Parent?.UpdateStateFromChildren();
            }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                _isExpanded = value;
                OnPropertyChanged();
            }
        }

        public FileNode? Parent { get; set; }

        public void AddChild(FileNode child)
        {
            child.Parent = this;
            Children.Add(child);
        }

        /// <summary>
        /// Writes the field directly so descendants don't each trigger a parent recount; the single
        /// recount happens after the whole subtree is set.
        /// </summary>
        private void SetIsCheckedRecursive(bool value)
        {
            _isChecked = value;
            OnPropertyChanged(nameof(IsChecked));

            foreach (var child in Children)
                child.SetIsCheckedRecursive(value);
        }

        public void UpdateStateFromChildren()
        {
            if (Children.Count == 0)
                return;

            bool allChecked = true;
            bool anyChecked = false;

            foreach (var child in Children)
            {
                if (child.IsChecked == true)
                    anyChecked = true;

                if (child.IsChecked != true)
                    allChecked = false;

                if (child.IsChecked == null)
                {
                    anyChecked = true;
                    allChecked = false;
                }
            }

            // Children {true,false} or {null,false} give null, {true,true} gives true,
            // {false,false} gives false.
            IsChecked = allChecked ? true : anyChecked ? null : false;
            Parent?.UpdateStateFromChildren();
        }
    }
}
