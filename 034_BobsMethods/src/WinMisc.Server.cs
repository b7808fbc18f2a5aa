using System;
using System.Windows.Forms;

namespace BobsMethods
{
    public static partial class WinMisc
    {
        /// <summary>
        /// Fills the combo box with the names of the enum's members, in declaration order, so the
        /// selection is read and set by name.
        /// </summary>
        public static void SetEnumComboBox(ComboBox comboBox, Type enumType)
        {
            comboBox.Items.Clear();
            comboBox.Items.AddRange(Enum.GetNames(enumType));
        }
    }
}
