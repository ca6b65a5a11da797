/*
 * Holds a font name, size and style that start at Times New Roman, 12 and Regular. It writes only
 * the values that differ from those defaults into a CSV export dictionary, under keys chosen by
 * the target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using CysaVik.Classes.CSV;
using static CysaVik.Classes.CSV.ColumnInfo;

namespace CysaVik
{
    public class BasicFontSettings
    {
        public BasicFontSettings()
        {
            Name = "Times New Roman";
            Size = 12f;
            Style = FontStyle.Regular;
        }

        public string Name { get; set; }
        public float Size { get; set; }
        public FontStyle Style { get; set; }

        public enum Targets
        {
            PlainText,
            Message
        }

        /// <summary>
        /// Compares against a fresh default instance, so unchanged values are left out; Style is
        /// written as its integer value and Size with the current culture's ToString.
        /// Dictionary.Add throws on an existing key, so each target can be exported only once per
        /// dictionary.
        /// </summary>
        public void AddValuesForCSVExport(Dictionary<ProfileProperties, string> dictValues, Targets target)
        {
            var defaults = new BasicFontSettings();

            switch (target)
            {
                case Targets.PlainText:
                {
                    if (!string.Equals(Name, defaults.Name)) dictValues.Add(ProfileProperties.TaskPrintBasicFontSettingsName, Name);
                    if (!Size.Equals(defaults.Size)) dictValues.Add(ProfileProperties.TaskPrintBasicFontSettingsSize, Size.ToString());
                    if (!Style.Equals(defaults.Style)) dictValues.Add(ProfileProperties.TaskPrintBasicFontSettingsStyle, ((int)Style).ToString());
                    break;
                }
                case Targets.Message:
                {
                    if (!string.Equals(Name, defaults.Name)) dictValues.Add(ProfileProperties.TaskPrintMessageFontName, Name);
                    if (!Size.Equals(defaults.Size)) dictValues.Add(ProfileProperties.TaskPrintMessageFontSize, Size.ToString());
                    if (!Style.Equals(defaults.Style)) dictValues.Add(ProfileProperties.TaskPrintMessageFontStyle, ((int)Style).ToString());
                    break;
                }
            }
        }
    }
}
