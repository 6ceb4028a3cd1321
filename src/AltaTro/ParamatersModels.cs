/*
 * Holds a parameter definition (id, name, type, categories) and a five-part site number with
 * change notification. SiteNumberData listens to its own PropertyChanged and, whenever a Part
 * property changes, re-raises notifications for the derived Combined, IsValid and KommuneCheck
 * values, so bound views refresh them.
 */
using System;
using Autodesk.Revit.DB;
using System.Linq;
using TorbeLor.Core;
using System.Collections.Generic;

namespace AltaTro
{
    internal class ParameterData
    {
        public Guid Id;

        public string Name;

        public ParamType Type;

        public BuiltInCategory[] Categories;

        public ParameterData(Guid id, string name, ParamType type, BuiltInCategory[] categories)
        {
            Id = id;
            Name = name;
            Type = type;

            Categories = categories;
        }
    }

    public class SiteNumberData : NotifierBase
    {
        private string part1;

        public string Part1
        {
            get { return part1; }
            set { SetNotify(ref part1, value, "Part1"); }
        }

        private int? part2;

        public int? Part2
        {
            get { return part2; }
            set { SetNotify(ref part2, value, "Part2"); }
        }

        private int? part3;

        public int? Part3
        {
            get { return part3; }
            set { SetNotify(ref part3, value, "Part3"); }
        }

        /// <summary>
        /// Part4 and Part5 start at 0, so a new instance needs only Part1 to Part3 set to become
        /// valid.
        /// </summary>
        private int? part4 = 0;

        public int? Part4
        {
            get { return part4; }
            set { SetNotify(ref part4, value, "Part4"); }
        }

        private int? part5 = 0;

        public int? Part5
        {
            get { return part5; }
            set { SetNotify(ref part5, value, "Part5"); }
        }

        /// <summary>
        /// Null parts print as empty, e.g. Part1 "0301", Part2 5, Part3 12 and defaults give
        /// "0301-5/12/0/0".
        /// </summary>
        public string Combined => $"{part1}-{part2}/{part3}/{part4}/{part5}";

        public bool IsValid => new List<int?>()
        {
            part2, part3, part4, part5
        }.All(p => p != null) && KommuneCheck;

        /// <summary>
        /// Part1 must be exactly four digits: "0301" passes, while "301", "03a1" and null fail.
        /// </summary>
        public bool KommuneCheck => Part1 != null && Part1.Length == 4 && Part1.All(c => char.IsDigit(c));

        public SiteNumberData()
        {
            this.PropertyChanged += CombinedData_PropertyChanged;
        }

        private void CombinedData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The re-raised names don't start with "Part", so they never re-enter this branch.
            if (e.PropertyName.StartsWith("Part"))
            {
                this.NotifyPropertyChanged(nameof(Combined));
                this.NotifyPropertyChanged(nameof(IsValid));
                this.NotifyPropertyChanged(nameof(KommuneCheck));
            }
        }
    }
}
