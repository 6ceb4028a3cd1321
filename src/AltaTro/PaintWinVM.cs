/*
 * View model for the paint window, plus the material rows it lists. The model fills Materials
 * during construction, and NameFilter hides rows whose names don't contain the filter text,
 * ignoring case. SelectPaintFaces raises MinimizeWin around the model's face selection. The static
 * Instance is read by PaintEEHandler and cleared when PaintWin closes.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using TorbeLor.Core;

namespace AltaTro
{
    public class PaintWinVM : NotifierBase
    {
        /// <summary>
        /// Null when no paint window is open, which makes PaintEEHandler skip the request.
        /// </summary>
        public static PaintWinVM? Instance;

        public List<MaterialItem> Materials { get; } = new List<MaterialItem>();
        internal MainModel Model;

        private string nameFilter = "";
        private int selectedIndex;
        private bool minimizeWin;

        public PaintWinVM(MainModel model)
        {
            Model = model;
            // Filling happens here, so Materials is populated before the window binds to it.
            model.Update(this);
        }

        public int SelectedIndex
        {
            get => selectedIndex;
            set => SetNotify(ref selectedIndex, value);
        }
        public string NameFilter
        {
            get => nameFilter;
            set
            {
                // The field is updated first so FilterVisibility reads the new text. HasFilterText
                // is computed, so it needs its own notification.
                SetNotify(ref nameFilter, value);
                FilterVisibility();
                NotifyPropertyChanged(nameof(HasFilterText));
            }
        }
        public bool HasFilterText => !string.IsNullOrWhiteSpace(nameFilter);
        public bool MinimizeWin
        {
            get => minimizeWin;
            set => SetNotify(ref minimizeWin, value);
        }

        /// <summary>
        /// Whitespace-only text shows every row; otherwise, for example, "gr" keeps "Nk_Gray" and
        /// "Nk_Green" visible.
        /// </summary>
        private void FilterVisibility()
        {
            if (string.IsNullOrWhiteSpace(nameFilter))
            {
                foreach (var item in Materials)
                    item.Visible = true;
            }
            else
            {
                string nameId = nameFilter.ToLower();
                foreach (MaterialItem item in Materials)
                    item.Visible = item.Name.ToLower().Contains(nameId);
            }
        }

        internal void SelectPaintFaces(ElementId materialId)
        {
            // MinimizeWin stays true only while Model.SelectPaintFaces runs, and it is restored to
            // false once that call returns.
            MinimizeWin = true;
            Model.SelectPaintFaces(materialId);
            MinimizeWin = false;
        }
    }

    public class MaterialItem : NotifierBase
    {
        public string Name { get; }
        private Autodesk.Revit.DB.Color color;

        /// <summary>
        /// Converts the stored Revit color channels into a WPF color for display.
        /// </summary>
        public System.Windows.Media.Color Color => System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue);

        /// <summary>
        /// Passed to PaintEEHandler.Run when this row is painted.
        /// </summary>
        internal ElementId Id;

        private bool visible = true;
        public bool Visible
        {
            get => visible;
            set => SetNotify(ref visible, value);
        }

        public MaterialItem(Material mat)
        {
            Name = mat.Name;
            Id = mat.Id;
            color = mat.Color;
        }
    }
}
