/*
 * Holds the fixed choice lists for the unit and physical-state combo boxes, built once in the
 * static constructor and shared by every caller through the Units and States properties. Each
 * entry pairs a display LongName with a stored ShortName. FindUnit and FindState map a stored
 * ShortName back to its entry and fall back to the last entry of the list when nothing matches.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace CIMS
{
    public class ComboBoxValue
    {
        public string LongName { get; set; }
        public string ShortName { get; set; }

        private static ObservableCollection<ComboBoxValue> s_units;
        public static ObservableCollection<ComboBoxValue> Units
        {
            get { return s_units; }
        }

        private static ObservableCollection<ComboBoxValue> s_states;
        public static ObservableCollection<ComboBoxValue> States
        {
            get { return s_states; }
        }

        static ComboBoxValue()
        {
            s_units = new ObservableCollection<ComboBoxValue>();
            s_units.Add(new ComboBoxValue("Cubic centimeters (cm^3)", "cm^3"));
            s_units.Add(new ComboBoxValue("Cubic meters (m^3)", "m^3"));
            s_units.Add(new ComboBoxValue("Gram (g)", "g"));
            s_units.Add(new ComboBoxValue("Kilogram (kg)", "kg"));
            s_units.Add(new ComboBoxValue("Liter (L)", "L"));
            s_units.Add(new ComboBoxValue("Milligram (mg)", "mg"));
            s_units.Add(new ComboBoxValue("Milliliter (mL)", "mL"));
            s_units.Add(new ComboBoxValue("Cubic Feet (ft^3)", "ft^3"));
            // Must stay last, because FindUnit returns the last entry for any unmatched short
            // name: FindUnit("oz") or FindUnit(null) both yield this entry, whose ShortName is "".
            s_units.Add(new ComboBoxValue("(blank)", ""));

            s_states = new ObservableCollection<ComboBoxValue>();
            s_states.Add(new ComboBoxValue("solid"));
            s_states.Add(new ComboBoxValue("liquid"));
            s_states.Add(new ComboBoxValue("gas"));
            // Must stay last, because FindState returns the last state for any unmatched name, so
            // FindState("plasma") yields "other".
            s_states.Add(new ComboBoxValue("other"));
        }

        //----------------------------------------------------------------------------
        // FindUnit()
        //
        public static ComboBoxValue FindUnit(string short_name)
        {
            ComboBoxValue units = s_units.FirstOrDefault(x => x.ShortName == short_name);
            if (units == null)
                units = s_units.Last();

            return units;
        }

        //----------------------------------------------------------------------------
        // FindState()
        //
        public static ComboBoxValue FindState(string short_name)
        {
            ComboBoxValue state = s_states.FirstOrDefault(x => x.ShortName == short_name);
            if (state == null)
                state = s_states.Last();

            return state;
        }

        public ComboBoxValue(string longname, string shortname = null)
        {
            LongName = longname;
            // With no short name given, ShortName copies LongName, so each state entry matches on
            // its own display text.
            ShortName = shortname == null ? longname : shortname;
        }
    }

}
