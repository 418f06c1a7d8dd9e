/*
 * One constant per symbol-picker category, matching the seven category names in NoteStrings. Each
 * is a run of symbols split by single spaces, so Selector_Arrows holds 13 symbols.
 */
namespace AudioNote.UI
{
    /// <summary>
    /// The symbols of each category of the symbol picker, separated by spaces.
    /// </summary>
    internal static class SymbolSets
    {
        /// <summary>
        /// The brackets come in opening and closing pairs: 14 symbols, seven pairs.
        /// </summary>
        internal const string Selector_Brackets = "( ) [ ] { } ⟨ ⟩ « » ‹ › 「 」";
        internal const string Selector_Arrows = "← → ↑ ↓ ↔ ↕ ⇐ ⇒ ⇔ ↗ ↘ ↙ ↖";
        internal const string Selector_Math = "± × ÷ ≠ ≈ ≤ ≥ ∞ √ ∑ ∏ ∫ ∂ ∆ ∈ ∉ ∩ ∪ ⊂ ⊃ ∀ ∃ ¬ ∧ ∨ °";
        internal const string Selector_Greek = "α β γ δ ε ζ η θ ι κ λ μ ν ξ π ρ σ τ υ φ χ ψ ω Γ Δ Θ Λ Ξ Π Σ Φ Ψ Ω";
        internal const string Selector_Signs = "• † ‡ § ¶ © ® ™ ✓ ✗ ★ ☆ ♀ ♂ ※";
        internal const string Selector_Currency = "$ € £ ¥ ¢ ₩ ₹ ₽ ₺ ₪ ฿";
        internal const string Selector_Puzzle = "♠ ♣ ♥ ♦ ♔ ♕ ♖ ♗ ♘ ♙ ⚀ ⚁ ⚂ ⚃ ⚄ ⚅";
    }
}
