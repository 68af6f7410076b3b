/*
 * Defines pens as plain string properties and builds a built-in set of them. Factory creates ten
 * pens, appends the six from Added and returns all sixteen as new objects on each call, so one
 * caller's edits never reach another caller's list. Colours stay strings until Rgb parses one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace CyteVan
{
    internal sealed class SketchPen
    {
        /// <summary>
        /// Null unless set; among the built-in pens, only the ninth and tenth in Factory's list set
        /// it.
        /// </summary>
        public string? Kind { get; set; }

        public string? Reference { get; set; }

        /// <summary>
        /// Parses Color again on every read, so an edited Color takes effect at once; a string
        /// ColorConverter cannot parse makes this getter throw.
        /// </summary>
        internal System.Windows.Media.Color Rgb =>
            (System.Windows.Media.Color)ColorConverter.ConvertFromString(Color);

        /// <summary>
        /// Returns an empty list, not the built-in pens that Factory builds.
        /// </summary>
        internal static List<SketchPen> Defaults() => new List<SketchPen>();

        internal static List<SketchPen> Factory()
        {
            // Order is kept: indexes 0 to 9 hold these base pens and 10 to 15 hold the pens from
            // Added.
            var pens = new List<SketchPen>
            {
                new SketchPen { Id = Texts.FactoryPen1Id(), Name = Texts.FactoryPen1Name(), Hint = Texts.FactoryPen1Hint(), Color = Texts.FactoryPen1Color(), Meaning = Texts.FactoryPen1Meaning() },
                new SketchPen { Id = Texts.FactoryPen2Id(), Name = Texts.FactoryPen2Name(), Hint = Texts.FactoryPen2Hint(), Color = Texts.FactoryPen2Color(), Meaning = Texts.FactoryPen2Meaning() },
                new SketchPen { Id = Texts.FactoryPen3Id(), Name = Texts.FactoryPen3Name(), Hint = Texts.FactoryPen3Hint(), Color = Texts.FactoryPen3Color(), Meaning = Texts.FactoryPen3Meaning() },
                new SketchPen { Id = Texts.FactoryPen4Id(), Name = Texts.FactoryPen4Name(), Hint = Texts.FactoryPen4Hint(), Color = Texts.FactoryPen4Color(), Meaning = Texts.FactoryPen4Meaning() },
                new SketchPen { Id = Texts.FactoryPen5Id(), Name = Texts.FactoryPen5Name(), Hint = Texts.FactoryPen5Hint(), Color = Texts.FactoryPen5Color(), Meaning = Texts.FactoryPen5Meaning() },
                new SketchPen { Id = Texts.FactoryPen6Id(), Name = Texts.FactoryPen6Name(), Hint = Texts.FactoryPen6Hint(), Color = Texts.FactoryPen6Color(), Meaning = Texts.FactoryPen6Meaning() },
                new SketchPen { Id = Texts.FactoryPen7Id(), Name = Texts.FactoryPen7Name(), Hint = Texts.FactoryPen7Hint(), Color = Texts.FactoryPen7Color(), Meaning = Texts.FactoryPen7Meaning() },
                new SketchPen { Id = Texts.FactoryPen8Id(), Name = Texts.FactoryPen8Name(), Hint = Texts.FactoryPen8Hint(), Color = Texts.FactoryPen8Color(), Meaning = Texts.FactoryPen8Meaning() },
                new SketchPen { Id = Texts.FactoryPen9Id(), Name = Texts.SharedName1(), Hint = Texts.FactoryPen9Hint(), Color = Texts.FactoryPen9Color(), Meaning = Texts.FactoryPen9Meaning(), Kind = Texts.FactoryPen9Kind() },
                new SketchPen { Id = Texts.FactoryPen10Id(), Name = Texts.FactoryPen10Name(), Hint = Texts.FactoryPen10Hint(), Color = Texts.FactoryPen10Color(), Meaning = Texts.FactoryPen10Meaning(), Kind = Texts.FactoryPen10Kind() }
            };
            pens.AddRange(Added());
            return pens;
        }

        /// <summary>
        /// Builds six pens as new objects on every call; Factory appends them after its own ten.
        /// </summary>
        internal static List<SketchPen> Added()
        {
            return new List<SketchPen>
            {
                new SketchPen { Id = Texts.AddedPen1Id(), Name = Texts.SharedName2(), Hint = Texts.AddedPen1Hint(), Color = Texts.AddedPen1Color(), Meaning = Texts.AddedPen1Meaning() },
                new SketchPen { Id = Texts.AddedPen2Id(), Name = Texts.AddedPen2Name(), Hint = Texts.AddedPen2Hint(), Color = Texts.AddedPen2Color(), Meaning = Texts.AddedPen2Meaning() },
                new SketchPen { Id = Texts.AddedPen3Id(), Name = Texts.AddedPen3Name(), Hint = Texts.AddedPen3Hint(), Color = Texts.AddedPen3Color(), Meaning = Texts.AddedPen3Meaning() },
                new SketchPen { Id = Texts.AddedPen4Id(), Name = Texts.AddedPen4Name(), Hint = Texts.AddedPen4Hint(), Color = Texts.AddedPen4Color(), Meaning = Texts.AddedPen4Meaning() },
                new SketchPen { Id = Texts.AddedPen5Id(), Name = Texts.AddedPen5Name(), Hint = Texts.AddedPen5Hint(), Color = Texts.AddedPen5Color(), Meaning = Texts.AddedPen5Meaning() },
                new SketchPen { Id = Texts.AddedPen6Id(), Name = Texts.AddedPen6Name(), Hint = Texts.AddedPen6Hint(), Color = Texts.AddedPen6Color(), Meaning = Texts.AddedPen6Meaning() }
            };
        }

        /// <summary>
        /// Each new pen gets a freshly generated GUID, so pens made without an explicit Id do not
        /// collide; every built-in pen replaces it with a value from Texts.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString(Texts.GuidFormat());

        /// <summary>
        /// Name, Hint and Meaning default to the same text, so they start non-null.
        /// </summary>
        public string Name { get; set; } = Texts.DefaultText();

        public string Hint { get; set; } = Texts.DefaultText();

        /// <summary>
        /// Rgb parses this value, so the default must also be a colour string that ColorConverter
        /// accepts.
        /// </summary>
        public string Color { get; set; } = Texts.DefaultPenColor();

        public string Meaning { get; set; } = Texts.DefaultText();
    }
}
