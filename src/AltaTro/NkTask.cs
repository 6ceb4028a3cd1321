/*
 * One selectable import item that may own subtasks, with a checked state, a chosen material and
 * category, and an optional custom action. A task with no subtasks stores its own check flag. A
 * task with subtasks derives a tri-state value from them and pushes writes down to them. Each
 * subtask's IsChecked change is re-raised as the parent's IsChecked change, which MainVM in turn
 * relays as AllNone.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using TorbeLor.Core;

namespace AltaTro
{
    public class NkTask : NotifierBase
    {
        private string name = "";
        public string Name
        {
            get => name;
            private set => name = value;
        }

        public string ResourcePath { get; }
        public TaskType Type;


        public ObservableCollection<NkTask> Subtasks { get; } = new ObservableCollection<NkTask>();
        private bool isChecked = true;
        /// <summary>
        /// A leaf returns its stored flag. A parent returns true if all subtasks are checked, false
        /// if none is, and null for a mix.
        /// </summary>
        public bool? IsChecked
        {
            get
            {
                if (IsSubTask)
                    return isChecked;
                else
                {
                    bool allChecked = true;
                    bool allUnchecked = true;
                    foreach (var subtask in Subtasks)
                    {
                        // A subtask reading null counts as not checked, so subtasks reading null
                        // and false give false rather than null.
                        if (subtask.IsChecked == true)
                            allUnchecked = false;
                        else
                            allChecked = false;
                    }

                    return allChecked ? true : allUnchecked ? false : null;
                }
            }
            set
            {
                if (IsSubTask)
                    isChecked = value.GetValueOrDefault();
                else
                {
                    foreach (var subtask in Subtasks)
                        subtask.IsChecked = value.GetValueOrDefault();
                }
                // Raised even when the value is unchanged, which also re-triggers the parent's and
                // MainVM's notifications.
                NotifyPropertyChanged(nameof(IsChecked));
            }
        }

        private DisplayElem? selectedMaterial;
        public DisplayElem? SelectedMaterial
        {
            get => selectedMaterial;
            set => SetNotify(ref selectedMaterial, value);
        }

        private DisplayElem? selectedCategory;
        public DisplayElem? SelectedCategory
        {
            get => selectedCategory;
            set => SetNotify(ref selectedCategory, value);
        }

        public string CustomActionDescription { get; internal set; } = "";

        private bool customAction;
        public bool CustomAction
        {
            get => customAction;
            set => SetNotify(ref customAction, value);
        }

        public bool IsBuildingTask => Type == TaskType.Building;
        public bool IsVegetationTask => Type == TaskType.Vegetation;
        public bool IsTerrainTask => Type == TaskType.Terrain;

        /// <summary>
        /// Means "has no subtasks", so a top-level task without children stores its own flag like a
        /// leaf.
        /// </summary>
        public bool IsSubTask => Subtasks.Count == 0;
        public bool HasSubTasks => Subtasks.Count != 0;
        public bool HideCategory { get; set; } = false;
        public bool HideMaterial { get; set; } = false;
        /// <summary>
        /// Whitespace-only descriptions count as no custom action.
        /// </summary>
        public bool HasCustomAction => !string.IsNullOrWhiteSpace(CustomActionDescription);

        internal Dictionary<string, string> Metadata = new Dictionary<string, string>();

        public NkTask(string n, string rp, TaskType tt, bool hideSelection = false)
        {
            Name = n;
            ResourcePath = rp;
            Type = tt;
            // Hooked before any subtask is added so FillBuildingTask's subtasks relay their
            // IsChecked changes.
            Subtasks.CollectionChanged += Subtasks_CollectionChanged;

            if (hideSelection)
            {
                HideCategory = true;
                HideMaterial = true;
            }
        }

        private void Subtasks_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (NkTask item in e.NewItems)
                    item.PropertyChanged += Subtask_PropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (NkTask item in e.OldItems)
                    item.PropertyChanged -= Subtask_PropertyChanged;
            }
        }
        private void Subtask_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The same string as NkTask.IsChecked, so only check-state changes of subtasks are
            // relayed.
            if (e.PropertyName == nameof(IsChecked))
            {
                NotifyPropertyChanged(nameof(IsChecked));
            }
        }

        /// <summary>
        /// Adds three leaf subtasks with the category hidden. PrepareTasks assigns their materials
        /// by position, so their order matters.
        /// </summary>
        public void FillBuildingTask()
        {
            Subtasks.Add(new NkTask("Vegger", "", TaskType.Building, false) { HideCategory = true });
            Subtasks.Add(new NkTask("Gulvplater", "", TaskType.Building, false) { HideCategory = true });
            Subtasks.Add(new NkTask("Tak", "", TaskType.Building, false) { HideCategory = true });
        }
    }
}
