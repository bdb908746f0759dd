using System.Numerics;
using Tincture.Core;

namespace Tincture.App;

/// <summary>The four ways of making a LUT.</summary>
public enum Mode { Look, Match, Edit, Hald }

/// <summary>An image well: one per input of each mode, and one for the preview photo.</summary>
public enum Slot { LookReference, MatchSource, MatchReference, EditBefore, EditAfter, Hald, Preview }

/// <summary>What the preview shows the LUT on.</summary>
public enum PreviewSource { Input, TestChart, Photo }

/// <summary>How the preview is divided. The order is the order of the preview's buttons.</summary>
public enum CompareStyle { Split, Original, Graded }

/// <summary>The file form, or forms, an export writes.</summary>
public enum ExportChoice { Cube, ThreeDL, Hald, All }

/// <summary>A tint dot on the wheel: its label, its position in Oklab a and b, and its colour.</summary>
public sealed record TintDot(string Id, Vector2 Ab, Vector3 Colour);

/// <summary>A short notice of what the last action did, with the file it wrote when there is one.</summary>
public sealed record Toast(string Message, string? Path);

/// <summary>The words, icons and wells of each mode.</summary>
public static class ModeText
{
    /// <summary>
    /// This order is the Mode menu order and the Ctrl+1 to Ctrl+4 order, and MainWindow indexes the
    /// first four entries.
    /// </summary>
    public static readonly Mode[] All = [Mode.Look, Mode.Match, Mode.Edit, Mode.Hald];

    /// <summary>
    /// The default arm stands for Hald in this switch and the ones below, so a new Mode value would
    /// silently get the HALD texts.
    /// </summary>
    public static string Title(Mode m) => m switch
    {
        Mode.Look => "Look",
        Mode.Match => "Match",
        Mode.Edit => "Edit",
        _ => "HALD",
    };

    /// <summary>The mode's name in <see cref="Icons"/>.</summary>
    public static string Symbol(Mode m) => m switch
    {
        Mode.Look => "look",
        Mode.Match => "match",
        Mode.Edit => "edit",
        _ => "hald",
    };

    public static string EmptyTitle(Mode m) => m switch
    {
        Mode.Look => "Copy the look of a photo",
        Mode.Match => "Match one photo to another",
        Mode.Edit => "Learn an edit you made",
        _ => "Read a graded HALD image",
    };

    public static string EmptyDetail(Mode m) => m switch
    {
        Mode.Look => "Drop in a photo whose colour you like. Tincture reads its tones, colour cast and palette and makes a LUT that gives other photos the same look.",
        Mode.Match => "Drop in the photo to change, then the photo it should match. The LUT brings the first in line with the second in tone and colour.",
        Mode.Edit => "Drop in a photo as it was, then the same photo after your edit. The LUT learns the colour changes, so work with the same crop and no local adjustments.",
        _ => "Save the identity HALD image, grade it in your editor with adjustment layers only, then drop it here to turn the grade into a LUT.",
    };

    /// <summary>The mode's wells, in the order files fill them.</summary>
    public static Slot[] Slots(Mode m) => m switch
    {
        Mode.Look => [Slot.LookReference],
        Mode.Match => [Slot.MatchSource, Slot.MatchReference],
        Mode.Edit => [Slot.EditBefore, Slot.EditAfter],
        _ => [Slot.Hald],
    };

    /// <summary>The well whose photo the preview can show as its input; none in Look and HALD.</summary>
    public static Slot? InputSlot(Mode m) => m switch
    {
        Mode.Match => Slot.MatchSource,
        Mode.Edit => Slot.EditBefore,
        _ => null,
    };

    /// <summary>The mode a word names (look, match, edit or hald, in any case); null for any other word.</summary>
    public static Mode? FromKey(string? key) => key?.ToLowerInvariant() switch
    {
        "look" => Mode.Look,
        "match" => Mode.Match,
        "edit" => Mode.Edit,
        "hald" => Mode.Hald,
        _ => null,
    };
}

/// <summary>The title and hint of each well.</summary>
public static class SlotText
{
    public static string Title(Slot s) => s switch
    {
        Slot.LookReference or Slot.MatchReference => "Reference",
        Slot.MatchSource => "Source",
        Slot.EditBefore => "Before",
        Slot.EditAfter => "After",
        Slot.Hald => "Graded image",
        _ => "Preview photo",
    };

    public static string Hint(Slot s) => s switch
    {
        Slot.LookReference => "The photo whose look you want",
        Slot.MatchSource => "The photo to change",
        Slot.MatchReference => "The photo to match",
        Slot.EditBefore => "The photo before your edit",
        Slot.EditAfter => "The same photo after your edit",
        Slot.Hald => "The identity HALD image after your grade",
        _ => "Any photo to try the LUT on",
    };
}

/// <summary>The tooltip and icon of each way of dividing the preview.</summary>
public static class CompareText
{
    public static string Title(CompareStyle c) => c switch
    {
        CompareStyle.Split => "Split: drag the divider to compare",
        CompareStyle.Original => "Original",
        _ => "With LUT",
    };

    /// <summary>The style's name in <see cref="Icons"/>.</summary>
    public static string Symbol(CompareStyle c) => c switch
    {
        CompareStyle.Split => "split",
        CompareStyle.Original => "photo",
        _ => "palette",
    };
}

/// <summary>The titles, settings words and file forms of each export choice.</summary>
public static class ExportText
{
    /// <summary>
    /// A single choice takes the title of its one format; only All has its own wording.
    /// </summary>
    public static string Title(ExportChoice c) => c == ExportChoice.All ? "All three" : Formats(c)[0].Title();

    /// <summary>The word kept in the settings and read from <c>TINCTURE_FORMAT</c>.</summary>
    public static string Key(ExportChoice c) => c switch
    {
        ExportChoice.Cube => "cube",
        ExportChoice.ThreeDL => "3dl",
        ExportChoice.Hald => "hald",
        _ => "all",
    };

    /// <summary>The choice a word names, in any case; null for any other word.</summary>
    public static ExportChoice? FromKey(string? key) => key?.ToLowerInvariant() switch
    {
        "cube" => ExportChoice.Cube,
        "3dl" => ExportChoice.ThreeDL,
        "hald" => ExportChoice.Hald,
        "all" => ExportChoice.All,
        _ => null,
    };

    /// <summary>
    /// All writes every form, in the order Cube, 3DL, HALD.
    /// </summary>
    public static LutFormat[] Formats(ExportChoice c) => c switch
    {
        ExportChoice.Cube => [LutFormat.Cube],
        ExportChoice.ThreeDL => [LutFormat.ThreeDL],
        ExportChoice.Hald => [LutFormat.Hald],
        _ => [LutFormat.Cube, LutFormat.ThreeDL, LutFormat.Hald],
    };
}
