/*
 * Carries one formula for JSON as base64 text, LaTeX, a location and base64 SVG.
 */
using Newtonsoft.Json;

namespace Business.Model
{
    public class FormulaModel
    {
        public string formulaBase64 { get; set; }
		/// <summary>
		/// Json.NET skips this property both when writing and when reading.
		/// </summary>
		[JsonIgnore]
		public string formulaId { get; set; }
        public string formulaLatex { get; set; }
        public int formulaLocation { get; set; }
        public string formulaSvgBase64 { get; set; }
    }
}
