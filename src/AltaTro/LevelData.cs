using Autodesk.Revit.DB;
using System.Text.RegularExpressions;
using TorbeLor.Core;

namespace AltaTro
{
    public class LevelData : NotifierBase
    {
        public string Name { get; }
        public double Elevation { get; }
        internal ElementId Id;

        double grossPlannedArea = 0;
        double netPlannedArea = 0;
        public double Bruttoareal { get => grossPlannedArea; set => SetNotify(ref grossPlannedArea, value); }
        public double Bruksareal { get => netPlannedArea; set => SetNotify(ref netPlannedArea, value); }

        string etasjeNum = "";
        public string EtasjeNum
        {
            get => etasjeNum;
            set
            {
                SetNotify(ref etasjeNum, value);
                // Raised manually, because IsEtasjeNumBad is derived from EtasjeNum and has no
                // setter of its own.
                NotifyPropertyChanged("IsEtasjeNumBad");
            }
        }
        /// <summary>
        /// The pattern is anchored, so the whole code must match; "XH01Y" is bad.
        /// </summary>
        public bool IsEtasjeNumBad => !Regex.IsMatch(etasjeNum, @"^(H|K|L|U)\d{2}$"); // H,K,L,U followed by two digits

        public LevelData(string name, double pe)
        {
            Name = name;
            Elevation = pe;
        }
    }
}
