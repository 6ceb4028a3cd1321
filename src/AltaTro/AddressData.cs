/*
 * Holds a postal address in three editable parts and exposes their joined text and a non-blank
 * check. It listens to its own change notifications so that when a part changes, it also raises
 * notifications for the two computed properties, which have no setters.
 */
using System;
using TorbeLor.Core;

namespace AltaTro
{
    public class AddressData : NotifierBase
    {
        string part1 = "";
        string part2 = "";
        string part3 = "";

        public string Part1 { get => part1; set => SetNotify(ref part1, value); }
        public string Part2 { get => part2; set => SetNotify(ref part2, value); }
        public string Part3 { get => part3; set => SetNotify(ref part3, value); }

        public AddressData()
        {
            PropertyChanged += CombinedData_PropertyChanged;
        }

        private void CombinedData_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName.StartsWith("Part"))
            {
                NotifyPropertyChanged("Combined");
                NotifyPropertyChanged("IsValid");
            }
        }

        public string Combined
        {
            get
            {
                // The street comes first, then a space, then the number and letter with no gap:
                // "Main Street", "8", "A" give "Main Street 8A". Null parts join as empty, so
                // three empty parts give " ", which IsValid treats as blank.
                return part1 + " " + part2 + part3;
            }
        }

        public bool IsValid
        {
            get
            {
                return !string.IsNullOrWhiteSpace(Combined);
            }
        }
    }
}
