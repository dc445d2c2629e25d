using Once.Drawing;
using Once.Drawing.Animation;
using Once.Drawing.Serialization;
using Once.Drawing.Symbols;
using Once.VideoAnalyser.UI.Views.Draw.Toolbar;

namespace Once.VideoAnalyser.UI.DrawingSymbols.Creation
{
    /// <remarks>
    /// A gallery entry: a NATIVE drawing design, its toolbar category and whether the toolbar
    /// offers it. A template is immutable and separate from the natives it creates.
    /// </remarks>
    public sealed class SymbolTemplate
    {
        /// <remarks>
        /// Every template's prototype gets this fixed seed so its randomised geometry is always the
        /// same; created instances are reseeded.
        /// </remarks>
        private const int TemplateSeed = 1;

        /// <summary>
        /// Immutable after construction, as are the other properties.
        /// </summary>
        public string Category { get; }
        public DrawingSymbol Prototype { get; }
        public bool Available { get; }

        /// <summary>Whether the design is an imported picture.</summary>
        public bool IsImported => Prototype is Once.Drawing.Symbols.Images.ImageSymbol;

        public SymbolTemplate(string category, DrawingSymbol prototype, bool available = true)
        {
            Category = category;
            // The stored prototype is the template form, so later edits to the passed symbol do
            // not reach it.
            Prototype = prototype.AsTemplate();
            Available = available;

            // a template is a STYLE, never a record: it must carry NOTHING of the animation of
            // the instance it was taken from
            Prototype.Animation = new StaticAnimation();

            // The fixed seed makes every preview of this template draw the same randomised
            // geometry.
            if (Prototype is IRandomSeeded seeded) seeded.Seed = TemplateSeed;
        }

        public DrawingSymbol Create()
        {
            return Instantiate(Prototype);
        }

        /// <remarks>
        /// Clone everything and reseed the randomised geometry (a clone must not repeat the
        /// style's stroke).
        /// </remarks>
        public static DrawingSymbol Instantiate(DrawingSymbol style)
        {
            DrawingSymbol result = style.Clone();

            // The value stays in the range 0 to 99,999,998.
            if (result is IRandomSeeded seeded) seeded.Seed = System.Random.Shared.Next(99_999_999);

            return result;
        }

        /// <summary>
        /// The design key: the symbol's registry type key, or its type name when it has none.
        /// </summary>
        public string? Design => DrawingSymbolRegistry.Default.TryGetTypeKey(Prototype.GetType(), out string? key) && key != null
            ? key
            : Prototype.GetType().Name;

        /// <summary>
        /// SAME STYLE: one category plus identical serialised parameters.
        /// </summary>
        public bool SameStyle(SymbolTemplate? other)
        {
            // Serialised JSON equality, so property order and formatting in the serializer decide
            // sameness.
            return other != null && other.Category == Category && StyleKey() == other.StyleKey();
        }

        public string StyleKey()
        {
            return SymbolJson.Serialize(Prototype);
        }

        /// <summary>
        /// MAKES: whether an EXISTING design is a use of this template - same design key, and the
        /// design has effects only when the template has some.
        /// </summary>
        public bool Makes(DrawingSymbol design)
        {
            // Unavailable templates never claim a design.
            if (!Available) return false;

            (System.Type TypeT, bool Effected) template = ToolbarCatalog.DesignKey(Prototype);
            (System.Type TypeD, bool Effected) instance = ToolbarCatalog.DesignKey(design);

            // A design with effects matches only a template that has effects; a plain design
            // matches either.
            return template.TypeT == instance.TypeD && template.Effected == instance.Effected
                && (design.Effects.Count == 0 || Prototype.Effects.Count > 0);
        }
    }
}
