/*
 * Holds the window's state for building colour LUTs in four modes (Look, Match, Edit and a HALD
 * default) and runs the work behind it. Images are decoded off the UI thread into slots; a
 * finished load starts that mode's analysis, and the result feeds CurrentPipeline. Any adjustment
 * or result change then triggers a debounced preview render that builds a 33-point LUT and
 * refreshes the graphs. String-keyed generation counters let each async job check, after its
 * await, whether a newer job has replaced it, and drop its result if so. Export writes the same
 * pipeline to files, and TINCTURE_ environment variables can script loads, settings, export and
 * snapshot.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Tincture.Core;

namespace Tincture.App;

/// <summary>
/// The whole state of the window. Everything renders against this object.
/// Analysis lives in <c>Tincture.Core</c>; this class only sequences it and
/// keeps the UI honest about what is happening.
/// </summary>
public sealed class AppModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Only the Mode and PreviewSource setters check for a real change; every other setter raises
    /// PropertyChanged on every assignment, even when the value is the same.
    /// </summary>
    private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));

    /// <summary>
    /// Changed fires before ModeChanged, so listeners see the new mode before the preview source,
    /// compare flag and suggested name are reset for it.
    /// </summary>
    public Mode Mode { get => _mode; set { if (_mode != value) { _mode = value; Changed(nameof(Mode)); ModeChanged(); } } }
    Mode _mode;

    /// <summary>
    /// One image per slot; loading into a filled slot overwrites the entry.
    /// </summary>
    readonly Dictionary<Slot, LoadedImage> _images = new();
    /// <summary>Which wells are decoding right now, so they can show a spinner.</summary>
    readonly HashSet<Slot> _loading = new();
    public IReadOnlyDictionary<Slot, LoadedImage> Images => _images;
    public bool IsLoading(Slot s) => _loading.Contains(s);
    /// <summary>
    /// Settle polls this flag, together with Busy and _rendering, to decide when a scripted run has
    /// gone quiet.
    /// </summary>
    public bool AnyLoading => _loading.Count > 0;

    /// <summary>How many background jobs are running; drives the toolbar spinner.</summary>
    public int Busy { get => _busy; private set { _busy = value; Changed(nameof(Busy)); } }
    /// <summary>
    /// Analyse, ScheduleSolve and Write raise this count and lower it again in a finally block, so
    /// it returns to zero even when a job throws.
    /// </summary>
    int _busy;

    // Results (one per mode)
    public LookAnalysis? LookAnalysis { get; private set; }
    public MatchAnalysis? MatchAnalysis { get; private set; }
    public EditFit? EditFit { get; private set; }
    public Lut3D? HaldLut { get; private set; }
    /// <summary>
    /// The prepared edit system is kept here so that a smoothness change only re-solves instead of
    /// preparing again; it is cleared together with EditFit.
    /// </summary>
    EditSystem? _editSystem;

    // Adjustments
    public LookSettings LookSettings { get => _lookSettings; set { _lookSettings = value; Changed(nameof(LookSettings)); ScheduleRebuild(); } }
    LookSettings _lookSettings = new();
    public MatchSettings MatchSettings { get => _matchSettings; set { _matchSettings = value; Changed(nameof(MatchSettings)); ScheduleRebuild(); } }
    MatchSettings _matchSettings = new();
    /// <summary>
    /// Smoothness changes the fit, not the pipeline directly, so it schedules a solve; a finished
    /// solve then schedules the rebuild itself.
    /// </summary>
    public double EditSmoothness { get => _editSmoothness; set { _editSmoothness = value; Changed(nameof(EditSmoothness)); ScheduleSolve(); } }
    /// <summary>
    /// ResetAdjustments puts it back to this same 0.02.
    /// </summary>
    double _editSmoothness = 0.02;
    public double Intensity { get => _intensity; set { _intensity = value; Changed(nameof(Intensity)); ScheduleRebuild(); } }
    /// <summary>
    /// CurrentPipeline passes this value to the pipeline as a float.
    /// </summary>
    double _intensity = 1;
    public FineTune FineTune { get => _fineTune; set { _fineTune = value; Changed(nameof(FineTune)); ScheduleRebuild(); } }
    /// <summary>
    /// Starts as the struct default; Export allows a result-free export only when this is not
    /// neutral.
    /// </summary>
    FineTune _fineTune;

    // Preview
    public PreviewSource PreviewSource { get => _previewSource; set { if (_previewSource != value) { _previewSource = value; Changed(nameof(PreviewSource)); ScheduleRebuild(); } } }
    /// <summary>
    /// The app starts on the test chart, which is always available.
    /// </summary>
    PreviewSource _previewSource = PreviewSource.TestChart;
    /// <summary>How the preview is divided.</summary>
    public CompareStyle CompareStyle { get => _compareStyle; set { _compareStyle = value; Changed(nameof(CompareStyle)); } }
    CompareStyle _compareStyle;

    /// <summary>In Edit this compares your real after photo instead of the learned LUT.</summary>
    public bool CompareWithAfter { get => _compareWithAfter; set { _compareWithAfter = value; Changed(nameof(CompareWithAfter)); } }
    bool _compareWithAfter;

    /// <summary>
    /// The value is clamped to [0, 1]: 1.4 is stored as 1 and −0.2 as 0.
    /// </summary>
    public double Split { get => _split; set { _split = Math.Clamp(value, 0, 1); Changed(nameof(Split)); } }
    double _split = 0.5;

    public BitmapSource? PreviewOriginal { get; private set; }
    /// <summary>
    /// PreviewOriginal and PreviewGraded are set together by ScheduleRebuild, which raises a change
    /// only for PreviewGraded.
    /// </summary>
    public BitmapSource? PreviewGraded { get; private set; }
    public Vector3[] NeutralCurve { get; private set; } = [];
    /// <summary>
    /// NeutralCurve and TintDots are filled from the last rendered LUT by RefreshGraphs; both are
    /// empty until the first render lands.
    /// </summary>
    public TintDot[] TintDots { get; private set; } = [];

    // Export
    public string LutName { get => _lutName; set { _lutName = value; Changed(nameof(LutName)); } }
    /// <summary>
    /// An empty name means none has been chosen: SuggestName fills it in, and export falls back to
    /// "Tincture Look".
    /// </summary>
    string _lutName = "";
    /// <summary>
    /// The choice is saved to settings unless Capturing is set, so a scripted run leaves the saved
    /// preferences alone.
    /// </summary>
    public ExportChoice ExportChoice { get => _exportChoice; set { _exportChoice = value; Changed(nameof(ExportChoice)); if (!Capturing) { _settings.ExportChoice = ExportText.Key(value); _settings.Save(); } } }
    ExportChoice _exportChoice;
    /// <summary>
    /// Saved in the same way as ExportChoice; on startup the constructor accepts only 17, 33 or 65
    /// from the saved settings.
    /// </summary>
    public int ExportSize { get => _exportSize; set { _exportSize = value; Changed(nameof(ExportSize)); if (!Capturing) { _settings.ExportSize = value; _settings.Save(); } } }
    int _exportSize = 33;
    public Toast? Toast { get => _toast; set { _toast = value; Changed(nameof(Toast)); } }
    Toast? _toast;

    // App
    public const string ImageFilter = "Images|*.jpg;*.jpeg;*.jpe;*.png;*.tif;*.tiff;*.bmp;*.gif;*.heic;*.heif;*.avif;*.webp;*.jxr;*.wdp;*.dng;*.cr2;*.cr3;*.nef;*.arw;*.raf;*.orf;*.rw2;*.pef;*.srw|All files|*.*";

    /// <summary>
    /// The chart is built once at 1200 × 800 and stands in wherever a chosen preview slot is empty.
    /// </summary>
    public LoadedImage TestChart { get; } = new("Test chart", Core.TestChart.Make(1200, 800));
    /// <summary>
    /// This field initialiser runs before the constructor body, which reads it.
    /// </summary>
    readonly Settings _settings = Settings.Load();

    public AppModel()
    {
        // Under capture the saved export settings are not restored, so a scripted run starts from
        // the defaults.
        if (!Capturing)
        {
            if (ExportText.FromKey(_settings.ExportChoice) is { } choice) _exportChoice = choice;
            // A saved size other than 17, 33 or 65 is ignored, and the default 33 stays.
            if (_settings.ExportSize is 17 or 33 or 65) _exportSize = _settings.ExportSize;
        }
        // The first render uses a pipeline with no transform, which gives the initial test-chart
        // preview.
        ScheduleRebuild();
    }

    // Derived state

    public bool   HasResult => Mode switch
    {
        Mode.Look  => LookAnalysis  is not null,
        Mode.Match => MatchAnalysis is not null,
        Mode.Edit  => EditFit       is not null,
        _          => HaldLut       is not null,
    };

    /// <summary>
    /// True when any slot that this mode uses is filled.
    /// </summary>
    public bool HasAnyInput => ModeText.Slots(Mode).Any(_images.ContainsKey);

    /// <summary>
    /// When the user is previewing a photo, the empty state is not shown even if the mode has no
    /// inputs.
    /// </summary>
    public bool   ShowsEmptyState => !HasAnyInput && PreviewSource != PreviewSource.Photo;

    /// <summary>The preview sources this mode can offer right now.</summary>
    public PreviewSource[] AvailablePreviewSources
    {
        get
        {
            // Sources are listed in a fixed order: Input, then TestChart, then Photo.
            var sources = new List<PreviewSource>();
            // Input is offered only when ModeText names an input slot for this mode, even if that
            // slot is still empty; PreviewInput then falls back to the chart.
            if (ModeText.InputSlot(Mode) is not null) sources.Add(PreviewSource.Input);
            sources.Add(PreviewSource.TestChart);
            // Photo is offered only once the Preview slot holds an image.
            if (_images.ContainsKey(Slot.Preview)) sources.Add(PreviewSource.Photo);
            return sources.ToArray();
        }
    }

    // Labels and drop targets

    public string Label(PreviewSource source) => source switch
    {
        PreviewSource.Input     => ModeText.InputSlot(Mode) is { } s ? SlotText.Title(s) : "Input",
        PreviewSource.TestChart => "Test chart",
        _                       => "Preview photo",
    };

    /// <summary>The source the preview is showing.</summary>
    public LoadedImage PreviewInput => PreviewSource switch
    {
        PreviewSource.Input => ModeText.InputSlot(Mode) is { } s && _images.TryGetValue(s, out var img) ? img : TestChart,
        PreviewSource.TestChart => TestChart,
        _ => _images.TryGetValue(Slot.Preview, out var photo) ? photo : TestChart,
    };

    /// <summary>Whether the Edit preview shows your real after photo: comparing with the after photo is on, the preview
    /// shows the input, and the after well is filled.</summary>
    bool ShowsRealEdit => Mode == Mode.Edit
        && CompareWithAfter
        && PreviewSource == PreviewSource.Input
        && _images.ContainsKey(Slot.EditAfter);

    /// <summary>The right-hand comparison image: your after photo in Edit, else the original.</summary>
    public BitmapSource? CompareImage => ShowsRealEdit ? Imaging.Bitmap(_images[Slot.EditAfter].Pixels) : PreviewOriginal;

    /// <summary>
    /// Uses the same ShowsRealEdit test as CompareImage, so the label always matches the image
    /// shown.
    /// </summary>
    public string CompareLabel => ShowsRealEdit ? "Your edit" : "Original";

    /// <summary>The next empty well, so "Open…" needs no choice.</summary>
    public Slot DropSlot => ModeText.Slots(Mode).FirstOrDefault(s => !_images.ContainsKey(s), ModeText.Slots(Mode)[0]);

    /// <summary>A human sentence for the current result; nothing when there isn't one.</summary>
    public string? StatusText
    {
        get
        {
            switch (Mode)
            {
                case Mode.Look:
                    if (LookAnalysis is not { } look) return null;
                    var parts = new List<string>();
                    // Each threshold adds one phrase. For example, BlackLevel 0.03 gives "blacks
                    // lifted", and Contrast 1.05 differs from 1 by 0.05 > 0.04, which gives "more
                    // contrast".
                    if (look.BlackLevel > 0.02f)            parts.Add("blacks lifted");
                    if (look.WhiteLevel < 0.97f)            parts.Add("soft highlights");
                    if (MathF.Abs(look.Contrast - 1) > 0.04f) parts.Add(look.Contrast > 1 ? "more contrast" : "less contrast");
                    // Saturation 0.2 reads as "monochrome" and 0.5 as "muted colour"; values from
                    // 0.85 to 1.15 add nothing.
                    if (look.Saturation < 0.85f) parts.Add(look.Saturation < 0.25f ? "monochrome" : "muted colour");
                    if (look.Saturation > 1.15f) parts.Add("rich colour");
                    // The test uses the longest tint vector; DefaultIfEmpty keeps Max from
                    // throwing when there are no tints.
                    if (look.Tints.Select(t => t.Length()).DefaultIfEmpty(0f).Max() > 0.008f) parts.Add("colour cast");
                    // With the two example phrases above, the result is "Look: blacks lifted, more
                    // contrast".
                    return parts.Count == 0 ? "A near-neutral look" : "Look: " + string.Join(", ", parts);
                case Mode.Match:
                    // Returns null unless the analysis exists and both match slots are filled.
                    if (MatchAnalysis is null || !_images.TryGetValue(Slot.MatchSource, out var src)
                        || !_images.TryGetValue(Slot.MatchReference, out var dst)) return null;
                    return $"Matching “{src.Name}” to “{dst.Name}”";
                case Mode.Edit:
                    if (EditFit is not { } fit) return null;
                    // Invariant culture keeps a decimal point. For example, RmsError 2.34 prints
                    // "Fit error 2.3 levels (good)".
                    return string.Create(CultureInfo.InvariantCulture,
                        $"Fit error {fit.RmsError:F1} levels ({(fit.RmsError < 1.5f ? "excellent"
                            : fit.RmsError < 3f ? "good" : fit.RmsError < 6f ? "fair"
                            : "poor: local edits or a different crop cannot be captured by a LUT")})");
                default:
                    if (HaldLut is not { } hald) return null;
                    // A HALD of level L holds an L²-point cube, so the level is recovered from the
                    // square root: a Size of 64 prints "HALD level 8 · 64-point cube".
                    var level = (int)Math.Round(Math.Sqrt(hald.Size));
                    return $"HALD level {level} · {hald.Size}-point cube";
            }
        }
    }

    /// <summary>The pipeline the current adjustments describe.</summary>
    public GradePipeline CurrentPipeline() => new(Mode switch
    {
        Mode.Look  => LookAnalysis  is { } a ? new LookTransform(a, LookSettings)   : null,
        Mode.Match => MatchAnalysis is { } a ? new MatchTransform(a, MatchSettings) : null,
        Mode.Edit  => EditFit?.Lut,
        _          => HaldLut,
    }, (float)Intensity, FineTune);

    // Actions

    /// <summary>Opens the next empty well, so the open button never asks you to choose a well first.</summary>
    public void OpenImage() => ChooseImage(DropSlot);

    public void ChooseImage(Slot slot)
    {
        var dialog = new OpenFileDialog { Title = $"{SlotText.Title(slot)}: {SlotText.Hint(slot)}", Filter = ImageFilter, Multiselect = false };
        // The image is loaded only when the dialog returns true; a cancel does nothing.
        if (dialog.ShowDialog(Application.Current.MainWindow) is true) Load(dialog.FileName, slot);
    }

    /// <summary>Decodes off the UI thread, and only applies the result if nothing newer has arrived.</summary>
    public async void Load(string path, Slot slot)
    {
        // The slot is marked as loading before the first await, so its spinner appears at once.
        _loading.Add(slot);
        Changed(nameof(Images));
        var key = $"load-{slot}";
        // Each slot has its own generation key. If image A and then image B are opened into the
        // same slot, A gets 1 and B gets 2; when A finishes, IsCurrent fails and A's result is
        // dropped. Loads into different slots never cancel each other.
        var generation = Bump(key);
        try
        {
            // For HALD, the LUT is read from the exact decode, while the slot keeps a second
            // decode capped at 600. Every other slot gets a single decode capped at 1600.
            if (slot == Slot.Hald)
            {
                var (preview, lut) = await Task.Run(() =>
                {
                    var exact = HaldClut.LutFrom(ImageLoader.LoadExact(path));        // LUT from the EXACT pixels
                    return (ImageLoader.Load(path, 600), exact);                      // capped copy; preview from it
                });
                if (!IsCurrent(key, generation)) return; // someone opened another preview meanwhile
                _images[Slot.Hald] = preview;
                // The LUT is stored with its preview image, so the HALD result and its slot change
                // together.
                HaldLut = lut;
            }
            else
            {
                var image = await Task.Run(() => ImageLoader.Load(path, 1600));
                if (!IsCurrent(key, generation)) return;
                _images[slot] = image;
            }
            // Only a load that is still current reaches DidLoad and starts analysis.
            DidLoad(slot);
        }
        catch (ImageLoaderException ex) { if (IsCurrent(key, generation)) Show(ex, "Couldn’t open the image"); }
        catch (HaldException ex)     { if (IsCurrent(key, generation)) Show(ex, "Couldn’t open the image"); }
        catch (PngException ex)      { if (IsCurrent(key, generation)) Show(ex, "Couldn’t open the image"); }
        catch (IOException ex)       { if (IsCurrent(key, generation)) Show(ex, "Couldn’t open the image"); }
        catch (UnauthorizedAccessException ex) { if (IsCurrent(key, generation)) Show(ex, "Couldn’t open the image"); }
        catch (OutOfMemoryException ex) { if (IsCurrent(key, generation)) Show(ex, "Couldn’t open the image"); }
        catch (NotSupportedException ex) { if (IsCurrent(key, generation)) Show(ex, "Couldn’t open the image"); }
        catch (InvalidOperationException ex) { if (IsCurrent(key, generation)) Show(ex, "Couldn’t open the image"); }
        finally
        {
            if (IsCurrent(key, generation)) _loading.Remove(slot); // a superseded load must not clear the newer one's spinner
            // The change is raised whether or not the load was current, so the wells always
            // redraw.
            Changed(nameof(Images));
        }
    }

    public void Clear(Slot slot)
    {
        _images.Remove(slot);
        switch (slot)
        {
            // Bumping the key makes any analysis still running for these images fail IsCurrent and
            // be dropped when it finishes.
            case Slot.LookReference: LookAnalysis = null; Bump("look"); break;
            case Slot.MatchSource or Slot.MatchReference: MatchAnalysis = null; Bump("match"); break;
            // Any pending re-solve is also cancelled, so an old system cannot bring back a fit
            // after it has been cleared.
            case Slot.EditBefore or Slot.EditAfter: _editSystem = null; EditFit = null; Bump("edit"); _solve?.Cancel(); break;
            case Slot.Hald: HaldLut = null; break;
            // Removing the preview photo while it is on screen moves the preview to this mode's
            // default source.
            case Slot.Preview: if (PreviewSource == PreviewSource.Photo) PreviewSource = DefaultPreviewSource(); break;
        }
        Changed(nameof(Images)); Changed(nameof(HasResult));
        ScheduleRebuild();
    }

    void DidLoad(Slot slot)
    {
        switch (slot)
        {
            case Slot.LookReference:
                // The name falls back to "Photo Look" if the slot is somehow empty.
                SuggestName((_images.TryGetValue(slot, out var look) ? look.Name : "Photo") + " Look");
                AnalyseLook();
                break;
            case Slot.MatchSource or Slot.MatchReference:
                if (_images.TryGetValue(Slot.MatchReference, out var reference)) SuggestName(reference.Name + " Match");
                // Loading the first source image moves the preview from the test chart to that
                // image; any other preview choice is left alone.
                if (slot == Slot.MatchSource && PreviewSource == PreviewSource.TestChart) PreviewSource = PreviewSource.Input;
                AnalyseMatch();
                break;
            case Slot.EditBefore or Slot.EditAfter:
                if (_images.TryGetValue(Slot.EditAfter, out var after)) SuggestName(after.Name + " Edit");
                if (slot == Slot.EditBefore && PreviewSource == PreviewSource.TestChart) PreviewSource = PreviewSource.Input;
                PrepareEdit();
                break;
            case Slot.Hald:
                SuggestName(_images.TryGetValue(Slot.Hald, out var hald) ? hald.Name : "HALD"); // suggested name is the file's name
                ScheduleRebuild();
                break;
            default:
                // Only the Preview slot reaches this branch; the setter renders only on a change,
                // so the explicit rebuild covers the case where Photo was already selected.
                PreviewSource = PreviewSource.Photo;
                ScheduleRebuild();
                break;
        }
        Changed(nameof(HasResult));
    }

    /// <summary>Fills in the LUT name from what was loaded, but never overwrites one the user typed.</summary>
    void SuggestName(string name)
    {
        // _autoName remembers the last suggestion. A name that still equals it is replaced by the
        // next suggestion, while a name the user typed differs from it and is kept.
        if (LutName.Length == 0 || LutName == _autoName) { LutName = name; _autoName = name; }
    }
    string _autoName = "";

    void ModeChanged()
    {
        // The preview source is reset first, and its setter already schedules a render when it
        // changes; the rebuild below also covers the case where it did not change.
        PreviewSource = DefaultPreviewSource();
        CompareWithAfter = false; // it was this mode's preference; carry it over neither way
        // Names are suggested only when this mode's named slot is filled; otherwise the current
        // name stays.
        if (CurrentAutoName() is { } suggestion) SuggestName(suggestion);
        Changed(nameof(HasResult));
        ScheduleRebuild();
    }

    /// <summary>
    /// Each mode names the result after a different slot: the reference in Look and Match, the
    /// after photo in Edit, and the HALD image itself.
    /// </summary>
    string? CurrentAutoName() => Mode switch
    {
        Mode.Look  => _images.TryGetValue(Slot.LookReference, out var r) ? r.Name + " Look"  : null,
        Mode.Match => _images.TryGetValue(Slot.MatchReference, out var r) ? r.Name + " Match" : null,
        Mode.Edit  => _images.TryGetValue(Slot.EditAfter, out var r) ? r.Name + " Edit"  : null,
        _          => _images.TryGetValue(Slot.Hald, out var r) ? r.Name : null,
    };

    /// <summary>
    /// Look and HALD have no input photo to preview, so they prefer the preview photo and then the
    /// chart; the other modes default to their input.
    /// </summary>
    PreviewSource DefaultPreviewSource() => Mode switch
    {
        Mode.Look or Mode.Hald => _images.ContainsKey(Slot.Preview) ? PreviewSource.Photo : PreviewSource.TestChart,
        _ => PreviewSource.Input,
    };

    // Analysis, with generation counters

    int Bump(string key)
    {
        // A key that has never been seen reads as 0, so its first bump returns 1.
        var next = _generations.GetValueOrDefault(key) + 1;
        _generations[key] = next;
        return next;
    }
    bool IsCurrent(string key, int generation) => _generations.GetValueOrDefault(key) == generation;
    /// <summary>
    /// Keys in use are "look", "match", "edit" and "load-" followed by a slot name.
    /// </summary>
    readonly Dictionary<string, int> _generations = new();

    async void Analyse<T>(string key, Func<T> work, Action<T> apply)
    {
        // The bump happens before the work starts, so any later call with the same key supersedes
        // this one.
        var generation = Bump(key);
        Busy++;
        try
        {
            // The work runs on the thread pool; everything after the await runs back on the UI
            // context, where apply writes the result.
            var result = await Task.Run(work);
            // A superseded result is dropped without raising any change.
            if (!IsCurrent(key, generation)) return;
            apply(result);
            Changed(nameof(HasResult));
            ScheduleRebuild();
        }
        catch (EditLearnerException ex) { if (IsCurrent(key, generation)) Show(ex, "Couldn’t analyse the images"); }
        catch (ImageLoaderException ex) { if (IsCurrent(key, generation)) Show(ex, "Couldn’t analyse the images"); }
        catch (InvalidOperationException ex) { if (IsCurrent(key, generation)) Show(ex, "Couldn’t analyse the images"); }
        catch (ArgumentException ex) { if (IsCurrent(key, generation)) Show(ex, "Couldn’t analyse the images"); }
        finally { Busy--; }
    }

    void AnalyseLook()
    {
        if (!_images.TryGetValue(Slot.LookReference, out var reference)) return;
        // The pixels are read here on the UI thread, so the background work never touches _images.
        var pixels = reference.Pixels;
        Analyse("look", () => LookExtractor.Analyse(pixels), a => LookAnalysis = a);
    }

    void AnalyseMatch()
    {
        if (!_images.TryGetValue(Slot.MatchSource, out var source) ||
            !_images.TryGetValue(Slot.MatchReference, out var reference))
        { MatchAnalysis = null; ScheduleRebuild(); return; }
        Analyse("match", () => ColorMatcher.Analyse(source.Pixels, reference.Pixels), a => MatchAnalysis = a);
    }

    void PrepareEdit()
    {
        if (!_images.TryGetValue(Slot.EditBefore, out var before) || !_images.TryGetValue(Slot.EditAfter, out var after))
        { _editSystem = null; EditFit = null; ScheduleRebuild(); return; }
        // Smoothness is captured before the background call, so the fit uses the value present
        // when preparation started.
        var smoothness = (float)EditSmoothness;
        Analyse("edit", () =>
        {
            // The edit system is prepared on a 33-point grid and then solved once with the
            // captured smoothness.
            var system = EditLearner.Prepare(before.Pixels, after.Pixels, 33);
            return (system, fit: EditLearner.Solve(system, smoothness));
        }, result => { _editSystem = result.system; EditFit = result.fit; });
    }

    CancellationTokenSource? _solve;

    /// <summary>Re-solving after a smoothness change is the cheap path that makes the slider feel live.</summary>
    async void ScheduleSolve()
    {
        // The previous wait or solve is cancelled first; without a prepared system there is
        // nothing to re-solve.
        _solve?.Cancel();
        if (_editSystem is not { } system) return;
        var cts = _solve = new CancellationTokenSource();
        var smoothness = (float)EditSmoothness;
        // This is a 120 ms debounce: each slider move cancels the previous wait, so only the final
        // value is solved.
        try { await Task.Delay(120, cts.Token); } catch (TaskCanceledException) { return; }
        // Busy counts the solve only after the debounce, so a cancelled wait never touches it.
        Busy++;
        try
        {
            var fit = await Task.Run(() => EditLearner.Solve(system, smoothness));
            // A solve that finishes after a newer slider move, or after Clear cancelled it, is
            // dropped. Cancelling does not stop the solve itself.
            if (cts.IsCancellationRequested) return;
            EditFit = fit;
            ScheduleRebuild();
        }
        finally { Busy--; }
    }

    // Preview

    CancellationTokenSource? _rebuild;
    bool _rendering;

    /// <summary>Cancels the previous render and waits a beat, so dragging a slider renders once at the end.</summary>
    public async void ScheduleRebuild()
    {
        // Cancelling the previous token drops both a pending wait and the result of a render
        // already running.
        _rebuild?.Cancel();
        var cts = _rebuild = new CancellationTokenSource();
        var pipeline = CurrentPipeline();
        // The pipeline and input are read on the UI thread now, so the background render sees a
        // fixed snapshot.
        var input = PreviewInput;
        // This stays true until some render is applied, and Settle waits for it to turn false.
        _rendering = true;
        try { await Task.Delay(10, cts.Token); } catch (TaskCanceledException) { return; }

        var rendered = await Task.Run<(Lut3D, BitmapSource, BitmapSource)>(() =>
        {
            // The preview always uses a 33-point LUT, whatever ExportSize is set to.
            var lut = pipeline.MakeLut(33);
            return (lut, Imaging.Render(input.Pixels, lut), Imaging.Bitmap(input.Pixels));
        });
        // A superseded render leaves _rendering true; the newer render clears it when it lands.
        if (cts.IsCancellationRequested) return;

        var (lut, graded, original) = rendered;
        PreviewOriginal = original;
        PreviewGraded   = graded;
        // The graphs are refreshed from the same LUT as the preview, so they always describe what
        // is on screen.
        RefreshGraphs(lut);
        _rendering = false;
        Changed(nameof(PreviewGraded));
    }

    void RefreshGraphs(Lut3D lut)
    {
        // This reads the grey diagonal of the cube, one point per grid step; a 33-point LUT gives
        // 33 curve points.
        NeutralCurve = Enumerable.Range(0, lut.Size).Select(i => lut[i, i, i]).ToArray();
        // Three grey levels stand for shadows, midtones and highlights.
        TintDots = new[] { (Id: "S", Grey: 0.18f), (Id: "M", Grey: 0.5f), (Id: "H", Grey: 0.85f) }
            .Select(t =>
            {
                // Each grey is sampled as a Vector3 with all three channels equal.
                var rgb = lut.Sample(new(t.Grey));
                var lab = ColorMath.SrgbToOklab(rgb);
                // The Oklab a and b components place the dot, so a neutral result sits at the
                // origin.
                return new TintDot(t.Id, new(lab.Y, lab.Z), rgb);
            })
            .ToArray();
    }

    // Toolbar actions

    public void ResetAdjustments()
    {
        // Each setter schedules its own render; the debounce in ScheduleRebuild collapses them
        // into one render, and the smoothness reset schedules a solve.
        LookSettings = new();
        MatchSettings = new();
        EditSmoothness = 0.02;
        Intensity = 1;
        FineTune = default;
    }

    #region Export

    public void Export()
    {
        // Without a result, export is still allowed when FineTune is not neutral, because the
        // pipeline then carries only the fine tune.
        if (!HasResult && FineTune.IsNeutral)
        {
            var needs = string.Join(" and ", ModeText.Slots(Mode).Select(s => SlotText.Title(s))).ToLowerInvariant();
            Alert("Nothing to export yet", $"Add {needs} first.");
            return;
        }

        // The first format decides the dialog's extension and filter; the other formats are
        // written next to it.
        var formats = ExportText.Formats(ExportChoice);
        // The LUT name is used as the file name after FileName replaces characters that are not
        // allowed.
        var name = FileName(LutName.Length == 0 ? "Tincture Look" : LutName);
        var first = formats[0];
        var dialog = new SaveFileDialog
        {
            Title = ExportChoice == ExportChoice.All ? "Export LUT (saves .cube, .3dl and HALD .png files with this name)" : "Export LUT",
            FileName = name + "." + LutFormats.Extension(first),
            DefaultExt = LutFormats.Extension(first),
            Filter = first switch
            {
                LutFormat.Cube => "Cube LUT (*.cube)|*.cube",
                LutFormat.ThreeDL => "3DL LUT (*.3dl)|*.3dl",
                _ => "HALD image (*.png)|*.png",
            },
            AddExtension = true, OverwritePrompt = true,
        };
        // The dialog opens in the last export folder, but only if that folder still exists.
        if (_settings.ExportDirectory is { } folder && Directory.Exists(folder)) dialog.InitialDirectory = folder;
        if (dialog.ShowDialog(Application.Current.MainWindow) != true) return; // cancelling exports nothing
        // The folder is remembered as soon as the dialog is accepted, even if the write that
        // follows fails.
        _settings.ExportDirectory = Path.GetDirectoryName(dialog.FileName);
        _settings.Save();

        Write(dialog.FileName, formats);
    }

    async void Write(string path, LutFormat[] formats, TaskCompletionSource? done = null)
    {
        // Pipeline, size and title are read on the UI thread before the background write.
        var pipeline = CurrentPipeline();
        var size = ExportSize;
        var title = LutName.Length == 0 ? "Tincture Look" : LutName;
        Busy++;
        try
        {
            // One LUT is built at ExportSize and written once per format. Each file reuses the
            // chosen path with its own extension, so "Warm.cube" with All also produces "Warm.3dl"
            // and "Warm.png".
            var written = await Task.Run(() =>
            {
                var lut = pipeline.MakeLut(size);
                return formats.Select(format =>
                {
                    var target = Path.ChangeExtension(path, LutFormats.Extension(format));
                    LutWriter.Write(lut, format, title, target);
                    return target;
                }).ToArray();
            });
            // The toast's path is the first file written, for ShowInFolder.
            ShowToast("Saved " + string.Join(", ", written.Select(w => $"“{Path.GetFileName(w)}”")), written.FirstOrDefault());
        }
        catch (IOException ex) { Show(ex, "Couldn’t save the LUT"); }
        catch (UnauthorizedAccessException ex) { Show(ex, "Couldn’t save the LUT"); }
        catch (ImageLoaderException ex) { Show(ex, "Couldn’t save the LUT"); }
        finally { Busy--; done?.TrySetResult(); }
    }

    public async void SaveIdentityHald()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save Identity HALD (a 512 × 512, 16-bit HALD image: grade it with adjustment layers only, then drop it back here)",
            FileName = "Identity HALD 8.png",
            DefaultExt = "png",
            Filter = "PNG image (*.png)|*.png",
            AddExtension = true,
        };
        if (dialog.ShowDialog(Application.Current.MainWindow) is not true) return;
        var path = dialog.FileName;
        try
        {
            // HaldClut.Identity(8) produces a level-8 identity image, which is written as a PNG on
            // the thread pool.
            await Task.Run(() => ImageLoader.WritePng(HaldClut.Identity(8), path, true));
            ShowToast($"Saved “{Path.GetFileName(path)}”. Grade it, then drop it on the HALD well.", path);
        }
        catch (IOException ex) { Show(ex, "Couldn’t save the HALD image"); }
        catch (UnauthorizedAccessException ex) { Show(ex, "Couldn’t save the HALD image"); }
        catch (ImageLoaderException ex) { Show(ex, "Couldn’t save the HALD image"); }
    }

    /// <summary>Replaces characters that can't appear in a file name with dashes.</summary>
    static string FileName(string name)
    {
        // A fixed set of separators is combined with the platform's invalid file-name characters.
        var invalid = "/:\\?%*|\"<>".ToCharArray().Concat(Path.GetInvalidFileNameChars()).ToHashSet();
        // The name is split on every invalid character and rejoined with dashes: "Dusk: v2/final"
        // becomes "Dusk- v2-final". Trim removes only outer spaces.
        return string.Join("-", name.Split(invalid.ToArray())).Trim();
    }

    #endregion

    CancellationTokenSource? _toastTimer;

    public async void ShowToast(string message, string? path = null)
    {
        // A new toast replaces the old one at once and cancels its timer, so the newer message
        // gets its full six seconds.
        Toast = new Toast(message, path);
        _toastTimer?.Cancel();
        var cts = _toastTimer = new CancellationTokenSource();
        try { await Task.Delay(TimeSpan.FromSeconds(6), cts.Token); } catch (TaskCanceledException) { return; }
        Toast = null;
    }

    public static void ShowInFolder(string path)
    {
        // Explorer's /select argument opens the folder with the file highlighted; a failure to
        // start Explorer is ignored.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = false }); }
        catch (Win32Exception) { }
    }

    static void Show(Exception e, string title) => Alert(title, e.Message);

    /// <summary>Shows a message box; a scripted run that will quit writes the message to the trace instead.</summary>
    public static void Alert(string title, string message)
    {
        // Only a run that is capturing and will also quit writes to the trace; any other run shows
        // a message box.
        if (Capturing && Environment.GetEnvironmentVariable("TINCTURE_QUIT") is not null)
        {
            Trace.WriteLine(title + ": " + message);
            return;
        }
        MessageBox.Show(Application.Current.MainWindow, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    #region Launch overrides (the capture seam)

    /// <summary>
    /// The variable is read once, when the type is first used.
    /// </summary>
    public static readonly bool Capturing = Environment.GetEnvironmentVariable("TINCTURE_CAPTURE") is not null;

    /// <summary>
    /// Lets a script load images and set settings without driving the mouse. Off by default;
    /// nothing here runs unless an environment variable asks it to.
    /// <c>TINCTURE_MODE=look|match|edit|hald</c>, <c>TINCTURE_LOOK</c>/<c>SOURCE</c>/<c>REFERENCE</c>/<c>BEFORE</c>/<c>AFTER</c>/<c>HALD</c>/<c>PREVIEW</c>=path,
    /// <c>TINCTURE_SNAPSHOT=path</c>, <c>TINCTURE_QUIT=1</c>.
    /// </summary>
    public async Task ApplyLaunchEnvironment(Func<string, Task> snapshot)
    {
        // Keys are compared ignoring case, so tincture_mode matches TINCTURE_MODE.
        var env = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string?)e.Value ?? "", StringComparer.OrdinalIgnoreCase);
        // Without any TINCTURE_ variable the method returns at once, and a normal launch is
        // unaffected.
        bool any = env.Keys.Any(k => k.StartsWith("TINCTURE_", StringComparison.OrdinalIgnoreCase));
        if (!any) return;

        // The mode is set before loading, so ModeChanged runs first and the loads' DidLoad steps
        // act in the scripted mode.
        if (ModeText.FromKey(env.GetValueOrDefault("TINCTURE_MODE")) is { } mode) Mode = mode;
        // Loads are started without being awaited; Settle then waits for them, and for the
        // analyses they trigger, to finish.
        foreach (var (key, slot) in new[]
                 {
                     ("LOOK", Slot.LookReference), ("SOURCE", Slot.MatchSource), ("REFERENCE", Slot.MatchReference),
                     ("BEFORE", Slot.EditBefore), ("AFTER", Slot.EditAfter), ("HALD", Slot.Hald), ("PREVIEW", Slot.Preview),
                 })
            if (env.TryGetValue("TINCTURE_" + key, out var path) && path.Length > 0) Load(path, slot);

        await Settle();

        // Settings are applied after the loads settle, so DidLoad's automatic preview switch and
        // name suggestion cannot override the scripted values.
        ApplySettings(env);
        await Settle();

        if (env.TryGetValue("TINCTURE_EXPORT", out var export) && export.Length > 0)
        {
            var done = new TaskCompletionSource();
            // The format comes from the file's extension; an unknown extension gives the enum's
            // default value.
            Write(export, new[] { LutFormats.FromExtension(Path.GetExtension(export)).GetValueOrDefault() }, done);
            await done.Task;
            await Settle(); // include the written LUT in captures of the toolbar
            await File.WriteAllTextAsync(export + ".done", "ok"); // an unambiguous completion signal
        }
        // A fixed wait of 900 ms runs before the snapshot.
        await Task.Delay(900); // let the final render and graph land before the snapshot
        if (snapshot is not null && env.TryGetValue("TINCTURE_SNAPSHOT", out var shot) && shot.Length > 0) await snapshot(shot);
        if (env.TryGetValue("TINCTURE_READY", out var signal) && signal.Length > 0) await File.WriteAllTextAsync(signal, "ready");
        if (env.ContainsKey("TINCTURE_QUIT")) Application.Current.Shutdown();
    }

    /// <summary>
    /// The loop polls every 100 ms and returns after four quiet polls in a row (about 400 ms). It
    /// gives up after 600 polls, about a minute.
    /// </summary>
    async Task Settle()
    {
        int quiet = 0;
        for (int i = 0; i < 600; i++)
        {
            await Task.Delay(100);
            // Any activity resets the quiet count to zero.
            quiet = !AnyLoading && Busy == 0 && !_rendering ? quiet + 1 : 0;
            if (quiet >= 4) return;
        }
    }

    void ApplySettings(Dictionary<string, string> env)
    {
        // An unrecognised value keeps the current preview source.
        if (env.GetValueOrDefault("TINCTURE_PREVIEW_ON") is { } on) PreviewSource = on switch
        { "input" => PreviewSource.Input, "testChart" => PreviewSource.TestChart, "photo" => PreviewSource.Photo, _ => PreviewSource };
        if (env.GetValueOrDefault("TINCTURE_COMPARE") is { } compare) CompareStyle = compare switch
        { "split" => CompareStyle.Split, "original" => CompareStyle.Original, "graded" => CompareStyle.Graded, _ => CompareStyle };
        // The mere presence of the variable turns the option on; it never turns it off.
        if (env.ContainsKey("TINCTURE_COMPARE_AFTER")) CompareWithAfter = true;
        if (Number("TINCTURE_SPLIT", env) is { } split) Split = split;
        if (Number("TINCTURE_INTENSITY", env) is { } intensity) Intensity = intensity;
        // Exactly four parsable numbers are required; any other count leaves the settings
        // unchanged.
        if (Floats("TINCTURE_LOOK_SETTINGS", env) is { Length: 4 } look) LookSettings = new(look[0], look[1], look[2], look[3]);
        if (Floats("TINCTURE_MATCH_SETTINGS", env) is { Length: 2 } match) MatchSettings = new(match[0], match[1]);
        if (Number("TINCTURE_SMOOTHING", env) is { } smoothing) EditSmoothness = smoothing;
        if (Floats("TINCTURE_FINETUNE", env) is { Length: 4 } ft) FineTune = new(ft[0], ft[1], ft[2], ft[3]);
        if (env.TryGetValue("TINCTURE_NAME", out var name)) LutName = name;
        if (ExportText.FromKey(env.GetValueOrDefault("TINCTURE_FORMAT")) is { } format) ExportChoice = format;
        // Only grid sizes of 17, 33 or 65 are applied.
        if (Number("TINCTURE_GRID", env) is { } grid && grid is 17 or 33 or 65) ExportSize = (int)grid;
        // The property's setter is private and raises nothing, so the change is raised here by
        // hand.
        if (env.TryGetValue("TINCTURE_INSPECTOR", out var panel)) { InspectorTarget = panel; Changed(nameof(InspectorTarget)); }
        // The toast gets the temp folder as its path.
        if (env.TryGetValue("TINCTURE_TOAST", out var msg)) Toast = new Toast(msg, Path.GetTempPath());
    }

    static float[]? Floats(string key, Dictionary<string, string> env)
    {
        if (!env.TryGetValue(key, out var raw)) return null;
        // Entries that fail to parse are dropped, so "1,x,2,3" yields three values and fails a
        // length-4 check.
        return raw.Split(',')
            .Select(s => float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? (float?)f : null)
            .Where(f => f is not null).Select(f => f!.Value).ToArray();
    }

    /// <summary>
    /// Returns null when the key is missing or its value does not parse as an invariant-culture
    /// number.
    /// </summary>
    static double? Number(string key, Dictionary<string, string> env)
        => env.TryGetValue(key, out var raw) && double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    /// <summary>
    /// In this class, only ApplySettings sets this value.
    /// </summary>
    public string? InspectorTarget { get; private set; }

    #endregion
}
