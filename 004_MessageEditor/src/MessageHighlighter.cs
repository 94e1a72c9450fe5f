/*
 * Coordinates path and range highlighting across registered controls for four kinds: mouse hover,
 * selection, navigation and validation. A control reports a change through PathChanged, the
 * Immediate methods or RangeChanged. The highlighter stores the latest value, fans it out to the
 * controls, then raises MousePathChanged, SelectionPathChanged or RangeChangedEvent. Mouse,
 * selection and navigation fan-outs each run under their own one-slot semaphore and carry a
 * version number, so a newer request makes an older one stop between controls and skip its event.
 * Any control whose call fails with an exception whose text names a missing editor id is dropped
 * from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DravaZo.BaseTypes;

namespace MessageEditor;

public class MessageHighlighter : IMessageHighlighter
{
    /// <summary>
    /// Short wait before a delayed mouse fan-out, so a burst of moves collapses into one push for
    /// the newest position.
    /// </summary>
    private const int MouseMoveUpdateDelayMilliseconds = 8;
    /// <summary>
    /// Used for a validation path whose given class is blank. It also has the highest priority when
    /// one path is given several classes.
    /// </summary>
    private const string DefaultValidationCssClass = "decorationPathValidationClass";

    public event EventHandler<string>? MousePathChanged;

    public event EventHandler<List<string>>? SelectionPathChanged;

    public event EventHandler<MessageHighlightRangeChangedEventArgs>? RangeChangedEvent;

    private List<IMessageHighlighterControl> controls = new List<IMessageHighlighterControl>();
    /// <summary>
    /// Keys compare case-insensitively, so "A.B" and "a.b" share one entry.
    /// </summary>
    private readonly Dictionary<string, string> validationPathClasses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each gate lets one fan-out of its kind run at a time. The version counters below decide
    /// whether a waiting run is still the newest.
    /// </summary>
    private readonly SemaphoreSlim mouseControlsUpdateGate = new(1, 1);
    private readonly SemaphoreSlim selectionControlsUpdateGate = new(1, 1);
    private readonly SemaphoreSlim navigationControlsUpdateGate = new(1, 1);
    /// <summary>
    /// Bumped on every SetValidationPathClasses call. The applied value starts at -1, so the first
    /// validation report is never skipped, even when it has null paths that match the initial null.
    /// </summary>
    private int validationPathClassesVersion;
    private int appliedValidationPathClassesVersion = -1;
    private long mouseControlsUpdateVersion;
    private long selectionControlsUpdateVersion;
    private long navigationControlsUpdateVersion;
    /// <summary>
    /// Incremented by each NavigatePathImmediate call and by CancelExplicitNavigation. An explicit
    /// navigation compares against it to abandon itself once something newer arrives.
    /// </summary>
    private long explicitNavigationRequestVersion;
    /// <summary>
    /// Last range and reporter for each kind. RangeChanged skips a report only when both match.
    /// </summary>
    private Guid lastUpdatedMouseRangeControlId;
    private Guid lastUpdatedSelectedRangeControlId;
    private Guid lastUpdatedNavigationRangeControlId;
    private MessageHighlightRange mouseRange = MessageHighlightRange.Empty();
    private MessageHighlightRange selectedRange = MessageHighlightRange.Empty();
    private MessageHighlightRange navigationRange = MessageHighlightRange.Empty();
    /// <summary>
    /// The control that last reported each kind of path. These ids are passed as the trigger to
    /// fan-outs that may skip the reporter.
    /// </summary>
    private Guid lastUpdatedPathControlId;
    private Guid lastUpdatedSelectionControlId;
    private Guid lastUpdatedNavigationControlId;
    private Guid lastUpdatedValidationControlId;
    private string? mousePath;
    private MessageTypes mousePathMessageType;
    private string? selectionPath;
    private List<string>? navigationPaths;
    private List<string>? validationPaths;
    private List<string>? selectionPaths;
    private MessageTypes selectionPathMessageType;
    private MessageTypes navigationPathMessageType;
    private MessageTypes validationPathMessageType;
    private bool updatingValidationControls;

    public MessageHighlightRange CurrentMouseRange => mouseRange;

    public MessageHighlightRange CurrentSelectedRange => selectedRange;

    public void AddControl(IMessageHighlighterControl? control)
    {
        if (control == null)
        {
            return;
        }

        if (!controls.Exists(existing => existing.ControlId == control.ControlId))
        {
            controls.Add(control);
        }
    }

    /// <summary>
    /// Replays the stored validation paths to one control, or an empty list when none were ever
    /// reported. A copy is passed, so the control cannot change the stored list.
    /// </summary>
    public async Task RefreshValidationAsync(IMessageHighlighterControl? control)
    {
        if (control == null)
        {
            return;
        }

        try
        {
            await control.HighlightPath(
                validationPaths != null ? new List<string>(validationPaths) : new List<string>(),
                validationPathMessageType,
                HighlighterType.Validation);
        }
        catch (Exception e) when (ShouldRemoveControl(e))
        {
            // Only a failure whose text names a missing editor reaches here; any other exception
            // propagates to the caller.
            RemoveControl(control);
        }
    }

    public void RemoveControl(IMessageHighlighterControl? control)
    {
        if (control == null)
        {
            return;
        }

        controls.RemoveAll(existing => existing.ControlId == control.ControlId);
    }

    public string? CurrentMousePath
    {
        get
        {
            return mousePath;
        }
    }

    public string? CurrentSelectionPath
    {
        get
        {
            return selectionPath;
        }
    }

    public List<string>? CurrentSelectionPaths
    {
        get
        {
            return selectionPaths;
        }
    }

    public IReadOnlyDictionary<string, string> CurrentValidationPathClasses
    {
        get
        {
            return validationPathClasses;
        }
    }

    public int CurrentValidationVersion
    {
        get
        {
            return validationPathClassesVersion;
        }
    }

    /// <summary>
    /// Total number of controls this highlighter has subscribed (including
    /// controls that may not be visible or are otherwise inactive). Use this
    /// for diagnostics ("are any controls registered at all?") rather than
    /// "did the highlighter apply something visibly".
    /// </summary>
    public int RegisteredControlCount => controls.Count;

    /// <summary>
    /// Number of registered controls that report themselves as routine message
    /// highlighters. Controls that do not implement
    /// IMessageHighlighterActivationControl are treated as always-active, so
    /// this count reflects "controls that would actually be touched by a mouse
    /// move / selection / validation update".
    /// </summary>
    public int RegisteredActiveControlCount => controls.Count(IsRoutineHighlightControlActive);

    /// <summary>
    /// Replaces the whole map. It clears first, skips blank keys, substitutes
    /// DefaultValidationCssClass for blank classes, and keeps the higher-priority class when a key
    /// repeats. Example: ("x", "decorationPathValidationGreenClass") then ("X", "") leaves one
    /// entry holding the default class, because case is ignored and priority 4 beats 1.
    /// </summary>
    public void SetValidationPathClasses(IEnumerable<KeyValuePair<string, string>>? pathClasses)
    {
        validationPathClasses.Clear();

        if (pathClasses == null)
        {
            // The version is bumped even for null input, so a cleared map still forces the next
            // validation report through.
            validationPathClassesVersion++;
            return;
        }

        foreach (KeyValuePair<string, string> pathClass in pathClasses)
        {
            if (string.IsNullOrWhiteSpace(pathClass.Key))
            {
                continue;
            }

            var cssClass = string.IsNullOrWhiteSpace(pathClass.Value)
                ? DefaultValidationCssClass
                : pathClass.Value;

            if (validationPathClasses.TryGetValue(pathClass.Key, out var existingCssClass))
            {
                validationPathClasses[pathClass.Key] = GetPreferredValidationCssClass(existingCssClass, cssClass);
            }
            else
            {
                validationPathClasses[pathClass.Key] = cssClass;
            }
        }

        validationPathClassesVersion++;
    }

    /// <summary>
    /// Routes a report by kind. Each branch returns early when nothing changed, then stores a copy
    /// of the paths together with the reporter's id. Mouse waits 8 ms and selection waits 20 ms,
    /// and both go to all active controls, the reporter included. Navigation goes at once but skips
    /// the reporter. Validation goes after 20 ms to every control.
    /// </summary>
    public async Task PathChanged(IMessageHighlighterControl control, List<string>? paths, MessageTypes pathMessageType, HighlighterType highlighterType)
    {
        switch (highlighterType)
        {
            case HighlighterType.MouseMove:
                // Only the first path matters for hover. A null or empty list becomes the empty
                // string, which still differs from a non-empty hover, so a cleared hover is
                // propagated.
                var normalizedMousePath = paths?.Count > 0 ? paths[0] ?? string.Empty : string.Empty;
                if (string.Equals(mousePath, normalizedMousePath, StringComparison.Ordinal) &&
                    mousePathMessageType == pathMessageType)
                {
                    return;
                }

                lastUpdatedPathControlId = control.ControlId;
                mousePath = normalizedMousePath;
                mousePathMessageType = pathMessageType;
                await UpdateMousePathControlsSerialized(
                    lastUpdatedPathControlId,
                    skipTriggerControl: false,
                    delayUpdate: true,
                    notifyMousePathChanged: true);
                break;
            case HighlighterType.Selected:
                // Unlike mouse and validation, an empty or all-blank selection is ignored and the
                // previous selection stays in place.
                if (!HasUsablePath(paths))
                {
                    return;
                }

                if (ArePathsEqual(selectionPaths, paths) &&
                    selectionPathMessageType == pathMessageType)
                {
                    return;
                }

                lastUpdatedSelectionControlId = control.ControlId;
                // Copied so later changes to the caller's list cannot alter the stored selection.
                selectionPaths = new List<string>(paths!);
                selectionPath = selectionPaths.Count > 0
                    ? selectionPaths[0] ?? string.Empty
                    : string.Empty;
                selectionPathMessageType = pathMessageType;
                await UpdateSelectionPathControls();
                break;
            case HighlighterType.Navigational:
                if (!HasUsablePath(paths))
                {
                    return;
                }

                if (ArePathsEqual(navigationPaths, paths) &&
                    navigationPathMessageType == pathMessageType)
                {
                    return;
                }

                lastUpdatedNavigationControlId = control.ControlId;
                navigationPaths = new List<string>(paths!);
                navigationPathMessageType = pathMessageType;
                await UpdateNavigationPathControlsSerialized(
                    lastUpdatedNavigationControlId,
                    skipTriggerControl: true,
                    explicitRequestVersion: 0);
                break;
            case HighlighterType.Validation:
                // The report is skipped only when the paths, the type and the class-map version
                // all match what was last applied, so new classes alone trigger a push.
                if (ArePathsEqual(validationPaths, paths) &&
                    validationPathMessageType == pathMessageType &&
                    appliedValidationPathClassesVersion == validationPathClassesVersion)
                {
                    return;
                }

                lastUpdatedValidationControlId = control.ControlId;
                // Null is stored as an empty list. UpdateValidationPathControlsNow reads
                // validationPaths without a null check and runs only after this assignment.
                validationPaths = paths != null ? new List<string>(paths) : new List<string>();
                validationPathMessageType = pathMessageType;
                appliedValidationPathClassesVersion = validationPathClassesVersion;
                await UpdateValidationPathControls();
                break;
        }
    }

    /// <summary>
    /// Stores a copy of the range for each kind, pushes it to every active control that implements
    /// IMessageHighlighterRangeControl (the reporter included), then raises RangeChangedEvent.
    /// Validation ranges are neither stored nor sent, because the second switch returns in its
    /// default branch.
    /// </summary>
    public async Task RangeChanged(IMessageHighlighterControl control, MessageHighlightRange range, HighlighterType highlighterType)
    {
        if (control == null)
        {
            return;
        }

        if (range == null)
        {
            range = MessageHighlightRange.Empty();
        }

        MessageHighlightRange previousRange;
        Guid previousControlId;

        switch (highlighterType)
        {
            case HighlighterType.MouseMove:
                previousRange = mouseRange;
                previousControlId = lastUpdatedMouseRangeControlId;
                break;
            case HighlighterType.Selected:
                previousRange = selectedRange;
                previousControlId = lastUpdatedSelectedRangeControlId;
                break;
            case HighlighterType.Navigational:
                previousRange = navigationRange;
                previousControlId = lastUpdatedNavigationRangeControlId;
                break;
            default:
                previousRange = MessageHighlightRange.Empty();
                previousControlId = Guid.Empty;
                break;
        }

        // A repeat is skipped only when the same control reports an equal range. The same range
        // from a different control is still processed, which updates the recorded reporter.
        if (RangesEqual(previousRange, range) && previousControlId == control.ControlId)
        {
            return;
        }

        // A fresh object with a null ScopeId turned into the empty string. Later changes to the
        // caller's range object therefore do not affect the stored or sent range.
        var snapshot = new MessageHighlightRange
        {
            ScopeId = range.ScopeId ?? string.Empty,
            Start = range.Start,
            Length = range.Length
        };

        switch (highlighterType)
        {
            case HighlighterType.MouseMove:
                mouseRange = snapshot;
                lastUpdatedMouseRangeControlId = control.ControlId;
                break;
            case HighlighterType.Selected:
                selectedRange = snapshot;
                lastUpdatedSelectedRangeControlId = control.ControlId;
                break;
            case HighlighterType.Navigational:
                navigationRange = snapshot;
                lastUpdatedNavigationRangeControlId = control.ControlId;
                break;
            default:
                return;
        }

        // ToArray copies the list, so RemoveControl inside the loop does not modify the collection
        // being enumerated.
        foreach (var rangeControl in controls
            .OfType<IMessageHighlighterRangeControl>()
            .Where(IsRoutineHighlightControlActive)
            .ToArray())
        {
            try
            {
                await rangeControl.HighlightRange(snapshot, highlighterType);
            }
            catch (Exception e) when (ShouldRemoveControl(e))
            {
                RemoveControl(rangeControl);
            }
        }

        RangeChangedEvent?.Invoke(this, new MessageHighlightRangeChangedEventArgs
        {
            Range = snapshot,
            HighlighterType = highlighterType
        });
    }

    /// <summary>
    /// Null on either side counts as unequal, so a null range never suppresses an update.
    /// </summary>
    private static bool RangesEqual(MessageHighlightRange? left, MessageHighlightRange? right)
    {
        return left != null &&
            right != null &&
            string.Equals(left.ScopeId, right.ScopeId, StringComparison.Ordinal) &&
            left.Start == right.Start &&
            left.Length == right.Length;
    }

    /// <summary>
    /// Works like the mouse branch of PathChanged, but takes one path, pushes without the 8 ms wait
    /// and can skip the reporting control.
    /// </summary>
    public async Task MousePathChangedImmediate(IMessageHighlighterControl control, string? path, MessageTypes pathMessageType, bool skipTriggerControl = false)
    {
        var normalizedPath = path ?? string.Empty;
        if (string.Equals(mousePath, normalizedPath, StringComparison.Ordinal) &&
            mousePathMessageType == pathMessageType)
        {
            return;
        }

        lastUpdatedPathControlId = control.ControlId;
        mousePath = normalizedPath;
        mousePathMessageType = pathMessageType;

        await UpdateMousePathControlsSerialized(
            lastUpdatedPathControlId,
            skipTriggerControl,
            delayUpdate: false,
            notifyMousePathChanged: true);
    }

    public async Task SelectionPathChangedImmediate(IMessageHighlighterControl control, List<string>? paths, MessageTypes pathMessageType, bool skipTriggerControl = false)
    {
        // && binds tighter than ||, so the call returns when the paths hold no non-blank entry, or
        // when both the paths and the type match the current selection.
        if (!HasUsablePath(paths) ||
            ArePathsEqual(selectionPaths, paths) &&
            selectionPathMessageType == pathMessageType)
        {
            return;
        }

        lastUpdatedSelectionControlId = control.ControlId;
        selectionPaths = new List<string>(paths!);
        selectionPath = selectionPaths.Count > 0
            ? selectionPaths[0] ?? string.Empty
            : string.Empty;
        selectionPathMessageType = pathMessageType;

        await UpdateSelectionPathControlsSerialized(
            lastUpdatedSelectionControlId,
            skipTriggerControl,
            delayUpdate: false,
            notifySelectionChanged: true);
    }

    /// <summary>
    /// Sets selection and navigation to the same paths without any equality check. Selection is
    /// pushed first and navigation second, each to every active control including the caller. The
    /// version taken at the start lets a later explicit navigation or a cancel stop this one
    /// between the two pushes or during the navigation push.
    /// </summary>
    public async Task NavigatePathImmediate(IMessageHighlighterControl control, List<string>? paths, MessageTypes pathMessageType)
    {
        if (control == null || !HasUsablePath(paths))
        {
            return;
        }

        var requestVersion = Interlocked.Increment(ref explicitNavigationRequestVersion);

        lastUpdatedSelectionControlId = control.ControlId;
        selectionPaths = new List<string>(paths!);
        selectionPath = selectionPaths.Count > 0
            ? selectionPaths[0] ?? string.Empty
            : string.Empty;
        selectionPathMessageType = pathMessageType;

        await UpdateSelectionPathControlsSerialized(
            lastUpdatedSelectionControlId,
            skipTriggerControl: false,
            delayUpdate: false,
            notifySelectionChanged: true);

        // A newer explicit request or a cancel arrived while selection was being pushed, so this
        // request must not overwrite the navigation state.
        if (requestVersion != Interlocked.Read(ref explicitNavigationRequestVersion))
        {
            return;
        }

        lastUpdatedNavigationControlId = control.ControlId;
        navigationPaths = new List<string>(paths!);
        navigationPathMessageType = pathMessageType;

        await UpdateNavigationPathControlsSerialized(
            lastUpdatedNavigationControlId,
            skipTriggerControl: false,
            explicitRequestVersion: requestVersion);
    }

    /// <summary>
    /// Bumping all three counters makes a running explicit navigation stop at its next check.
    /// Selection or navigation fan-outs that are running or waiting also stop, and they do not
    /// raise SelectionPathChanged. Stored paths are left unchanged.
    /// </summary>
    public void CancelExplicitNavigation()
    {
        Interlocked.Increment(ref explicitNavigationRequestVersion);
        Interlocked.Increment(ref selectionControlsUpdateVersion);
        Interlocked.Increment(ref navigationControlsUpdateVersion);
    }

    /// <summary>
    /// True when at least one entry is non-blank. ["", "  "] gives false and ["", "a"] gives true.
    /// </summary>
    private static bool HasUsablePath(List<string>? paths)
    {
        if (paths == null || paths.Count == 0)
        {
            return false;
        }

        foreach (var path in paths)
        {
            if (!string.IsNullOrWhiteSpace(path))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Ordinal comparison, element by element, in order. The same list or two nulls are equal;
    /// exactly one null is not.
    /// </summary>
    private static bool ArePathsEqual(IReadOnlyList<string>? left, IReadOnlyList<string>? right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }

        if (left == null || right == null || left.Count != right.Count)
        {
            return false;
        }

        for (var i = 0; i < left.Count; i++)
        {
            if (!string.Equals(left[i], right[i], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Ties keep the existing class, so among equal priorities the first class seen for a path
    /// wins.
    /// </summary>
    private static string GetPreferredValidationCssClass(string existingCssClass, string newCssClass)
    {
        return GetValidationCssClassPriority(newCssClass) > GetValidationCssClassPriority(existingCssClass)
            ? newCssClass
            : existingCssClass;
    }

    /// <summary>
    /// The higher number wins. Any class not listed here ranks 0, below the green class.
    /// </summary>
    private static int GetValidationCssClassPriority(string? cssClass)
    {
        return cssClass switch
        {
            DefaultValidationCssClass => 4,
            "decorationPathValidationOrangeClass" => 3,
            "decorationPathValidationBlueClass" => 2,
            "decorationPathValidationGreenClass" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Unlike the other kinds there is no version check, so each report pushes whatever paths are
    /// stored when its 20 ms wait ends.
    /// </summary>
    private async Task UpdateValidationPathControls()
    {
        await Task.Delay(20);
        await UpdateValidationPathControlsNow(lastUpdatedValidationControlId);
    }

    /// <summary>
    /// Sends to every registered control, whether or not it reports itself active, the reporter
    /// included. Controls that fail with a missing-editor error are removed after the loop.
    /// </summary>
    private async Task UpdateValidationPathControlsNow(Guid triggerByControlId)
    {
        List<IMessageHighlighterControl>? staleControls = null;
        foreach (var control in controls.ToArray())
        {
            try
            {
                await control.HighlightPath(validationPaths!, validationPathMessageType, HighlighterType.Validation);
            }
            catch (Exception e) when (ShouldRemoveControl(e))
            {
                staleControls ??= new List<IMessageHighlighterControl>();
                staleControls.Add(control);
            }
        }

        if (staleControls != null)
        {
            foreach (var staleControl in staleControls)
            {
                RemoveControl(staleControl);
            }
        }
    }

    /// <summary>
    /// The version is taken before waiting on the gate, so a call queued behind a running push can
    /// see it was superseded and return without sending. For an explicit request
    /// (explicitRequestVersion above 0), the pass also stops once explicitNavigationRequestVersion
    /// moves on; PathChanged passes 0 to opt out of that test.
    /// </summary>
    private async Task UpdateNavigationPathControlsSerialized(
        Guid triggeredByControlId,
        bool skipTriggerControl,
        long explicitRequestVersion)
    {
        var updateVersion = Interlocked.Increment(ref navigationControlsUpdateVersion);
        await navigationControlsUpdateGate.WaitAsync();
        var shouldNotifySelectionChanged = false;
        try
        {
            if (updateVersion != Interlocked.Read(ref navigationControlsUpdateVersion) ||
                (explicitRequestVersion > 0 &&
                    explicitRequestVersion != Interlocked.Read(ref explicitNavigationRequestVersion)))
            {
                return;
            }

            // Snapshotted under the gate, so every control in this pass gets the same paths and
            // type even if new ones are stored while a control is awaited.
            var pathsSnapshot = navigationPaths == null
                ? new List<string>()
                : new List<string>(navigationPaths);
            var messageTypeSnapshot = navigationPathMessageType;
            List<IMessageHighlighterControl>? staleControls = null;
            foreach (var control in controls.ToArray())
            {
                // Rechecked before each control, so a superseded pass stops partway through the
                // list and the newer pass sends to all controls itself.
                if (updateVersion != Interlocked.Read(ref navigationControlsUpdateVersion) ||
                    (explicitRequestVersion > 0 &&
                        explicitRequestVersion != Interlocked.Read(ref explicitNavigationRequestVersion)))
                {
                    return;
                }

                if (!IsRoutineHighlightControlActive(control))
                {
                    continue;
                }

                try
                {
                    if (skipTriggerControl && control.ControlId == triggeredByControlId)
                    {
                        continue;
                    }

                    await control.HighlightPath(pathsSnapshot, messageTypeSnapshot, HighlighterType.Navigational);
                }
                catch (Exception e) when (ShouldRemoveControl(e))
                {
                    staleControls ??= new List<IMessageHighlighterControl>();
                    staleControls.Add(control);
                }
            }

            if (staleControls != null)
            {
                foreach (var staleControl in staleControls)
                {
                    RemoveControl(staleControl);
                }
            }

            // The event fires only if no newer request began during this pass. It is raised after
            // the gate is released and carries the current selection paths, not the navigation
            // paths.
            shouldNotifySelectionChanged = updateVersion == Interlocked.Read(ref navigationControlsUpdateVersion) &&
                (explicitRequestVersion <= 0 ||
                    explicitRequestVersion == Interlocked.Read(ref explicitNavigationRequestVersion));
        }
        finally
        {
            navigationControlsUpdateGate.Release();
        }

        if (shouldNotifySelectionChanged && SelectionPathChanged != null)
        {
            SelectionPathChanged(this, CurrentSelectionPaths!);
        }
    }

    /// <summary>
    /// Sums CalculateScrollHeight over the active controls; inactive ones add nothing.
    /// </summary>
    private int GetScrollHeight(string path)
    {
        var lines = 0;
        foreach (var control in controls)
        {
            if (!IsRoutineHighlightControlActive(control))
            {
                continue;
            }

            lines += control.CalculateScrollHeight(path);
        }

        return lines;
    }

    /// <summary>
    /// With delayUpdate set, the version is taken before the 8 ms wait. Example: moves at 0 ms and
    /// 3 ms take versions 5 and 6. At 8 ms, version 5 sees 6 and returns without sending; at 11 ms,
    /// version 6 pushes.
    /// </summary>
    private async Task UpdateMousePathControlsSerialized(
        Guid triggerByControlId,
        bool skipTriggerControl,
        bool delayUpdate,
        bool notifyMousePathChanged)
    {
        var updateVersion = Interlocked.Increment(ref mouseControlsUpdateVersion);

        if (delayUpdate)
        {
            await Task.Delay(MouseMoveUpdateDelayMilliseconds);
        }

        await mouseControlsUpdateGate.WaitAsync();
        var shouldNotifyMousePathChanged = false;
        string pathSnapshot = string.Empty;
        try
        {
            if (updateVersion != Interlocked.Read(ref mouseControlsUpdateVersion))
            {
                return;
            }

            // The stored path is sent as a one-item list even when it is the empty string.
            pathSnapshot = mousePath ?? string.Empty;
            var messageTypeSnapshot = mousePathMessageType;
            List<IMessageHighlighterControl>? staleControls = null;
            foreach (var control in controls.ToArray())
            {
                if (updateVersion != Interlocked.Read(ref mouseControlsUpdateVersion))
                {
                    return;
                }

                if (!IsRoutineHighlightControlActive(control))
                {
                    continue;
                }

                try
                {
                    if (skipTriggerControl && control.ControlId == triggerByControlId)
                    {
                        continue;
                    }

                    await control.HighlightPath(new List<string> { pathSnapshot }, messageTypeSnapshot, HighlighterType.MouseMove);
                }
                catch (Exception e) when (ShouldRemoveControl(e))
                {
                    staleControls ??= new List<IMessageHighlighterControl>();
                    staleControls.Add(control);
                }
            }

            if (staleControls != null)
            {
                foreach (var staleControl in staleControls)
                {
                    RemoveControl(staleControl);
                }
            }

            shouldNotifyMousePathChanged = updateVersion == Interlocked.Read(ref mouseControlsUpdateVersion);
        }
        finally
        {
            mouseControlsUpdateGate.Release();
        }

        // Raised outside the gate with the path actually sent, only when this pass finished as the
        // newest and the caller asked for the event.
        if (shouldNotifyMousePathChanged && notifyMousePathChanged)
        {
            MousePathChanged?.Invoke(this, pathSnapshot);
        }
    }

    /// <summary>
    /// Pushes the stored selection to all active controls after a 20 ms wait, then raises
    /// SelectionPathChanged.
    /// </summary>
    public Task UpdateSelectionPathControls()
    {
        return UpdateSelectionPathControlsSerialized(
            lastUpdatedSelectionControlId,
            skipTriggerControl: false,
            delayUpdate: true,
            notifySelectionChanged: true);
    }

    /// <summary>
    /// Pushes at once and raises no SelectionPathChanged.
    /// </summary>
    public Task UpdateSelectionPathControlsMultiSelect()
    {
        return UpdateSelectionPathControlsSerialized(
            lastUpdatedSelectionControlId,
            skipTriggerControl: false,
            delayUpdate: false,
            notifySelectionChanged: false);
    }

    private async Task UpdateSelectionPathControlsSerialized(
        Guid triggerByControlId,
        bool skipTriggerControl,
        bool delayUpdate,
        bool notifySelectionChanged)
    {
        // Uses the same version-and-gate scheme as the mouse push, with a 20 ms wait when
        // delayUpdate is set.
        var updateVersion = Interlocked.Increment(ref selectionControlsUpdateVersion);

        if (delayUpdate)
        {
            await Task.Delay(20);
        }

        await selectionControlsUpdateGate.WaitAsync();
        var shouldNotifySelectionChanged = false;
        try
        {
            if (updateVersion != Interlocked.Read(ref selectionControlsUpdateVersion))
            {
                return;
            }

            var pathsSnapshot = selectionPaths == null
                ? new List<string>()
                : new List<string>(selectionPaths);
            var messageTypeSnapshot = selectionPathMessageType;
            List<IMessageHighlighterControl>? staleControls = null;
            foreach (var control in controls.ToArray())
            {
                if (updateVersion != Interlocked.Read(ref selectionControlsUpdateVersion))
                {
                    return;
                }

                try
                {
                    // The activity check sits inside the try here, so an exception from
                    // IsMessageHighlighterActive also passes through the ShouldRemoveControl
                    // filter.
                    if (!IsRoutineHighlightControlActive(control))
                    {
                        continue;
                    }

                    if (skipTriggerControl && control.ControlId == triggerByControlId)
                    {
                        continue;
                    }

                    await control.HighlightPath(pathsSnapshot, messageTypeSnapshot, HighlighterType.Selected);
                }
                catch (Exception e) when (ShouldRemoveControl(e))
                {
                    staleControls ??= new List<IMessageHighlighterControl>();
                    staleControls.Add(control);
                }
            }

            if (staleControls != null)
            {
                foreach (var staleControl in staleControls)
                {
                    RemoveControl(staleControl);
                }
            }

            shouldNotifySelectionChanged = updateVersion == Interlocked.Read(ref selectionControlsUpdateVersion);
        }
        finally
        {
            selectionControlsUpdateGate.Release();
        }

        // The event carries the live selection list, not pathsSnapshot.
        if (shouldNotifySelectionChanged && notifySelectionChanged)
        {
            SelectionPathChanged?.Invoke(this, CurrentSelectionPaths!);
        }
    }

    /// <summary>
    /// Matches a substring of the full exception text, which includes inner exceptions, so a
    /// wrapped missing-editor error also qualifies. A null exception gives false.
    /// </summary>
    private static bool ShouldRemoveControl(Exception exception)
    {
        var exceptionText = exception?.ToString() ?? string.Empty;
        return exceptionText.Contains(
            "Couldn't find the editor with id:",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Serves as the filter for the control counts, range pushes, and the mouse, selection and
    /// navigation passes. Validation pushes do not use it.
    /// </summary>
    private static bool IsRoutineHighlightControlActive(IMessageHighlighterControl control)
    {
        return control is not IMessageHighlighterActivationControl activationControl ||
            activationControl.IsMessageHighlighterActive;
    }

    /// <summary>
    /// Re-sends only the stored selection, after the 20 ms wait, and raises SelectionPathChanged.
    /// Mouse, navigation and validation state are not re-sent.
    /// </summary>
    public async Task Refresh()
    {
        await UpdateSelectionPathControls();
    }

    /// <summary>
    /// Replays mouse, selection and validation state to one control, in that order, skipping any
    /// kind with no non-blank path. Navigation is not replayed. A missing-editor failure drops the
    /// control and skips the remaining replays.
    /// </summary>
    public async Task RefreshControlAsync(IMessageHighlighterControl? control)
    {
        if (control == null)
        {
            return;
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(mousePath))
            {
                await control.HighlightPath(new List<string> { mousePath }, mousePathMessageType, HighlighterType.MouseMove);
            }

            if (HasUsablePath(selectionPaths))
            {
                await control.HighlightPath(new List<string>(selectionPaths!), selectionPathMessageType, HighlighterType.Selected);
            }

            if (HasUsablePath(validationPaths))
            {
                await control.HighlightPath(new List<string>(validationPaths!), validationPathMessageType, HighlighterType.Validation);
            }
        }
        catch (Exception e) when (ShouldRemoveControl(e))
        {
            RemoveControl(control);
        }
    }
}
