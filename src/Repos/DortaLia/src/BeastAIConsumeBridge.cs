/*
 * Makes a creature whose AI lists consumable items walk to matching dropped items, eat them, and
 * keep its taming countdown moving. Update runs roughly every 0.35 s, and only on the network
 * owner. While the creature is hungry, it picks the nearest allowed drop in range, moves toward it
 * through a MoveTo call made by reflection, and eats one item once in eat range, writing
 * TameLastFeeding and TameTimeLeft into the shared ZDO. While the creature is fed, it watches
 * TameTimeLeft; if the value does not fall during the observation window, it lowers the value
 * itself and calls Tame at zero. Becoming hungry or eating resets the observation fields.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DortaLia;

internal sealed class BeastAIConsumeBridge : MonoBehaviour
{
    private MonsterAI _ai;
    private Tameable _tameable;
    private ZNetView _nview;
    /// <summary>
    /// Countdown to the next 0.35 s logic tick; it starts at 0, so the first Update runs a tick at
    /// once.
    /// </summary>
    private float _timer;
    private float _nextDiagnostic;
    private float _nextProgressDiagnostic;
    /// <summary>
    /// Seconds gathered from 0.35 s fed ticks; the fallback acts once this reaches 3.
    /// </summary>
    private float _progressTickTimer;
    /// <summary>
    /// Counts down by 0.35 per hungry tick without a target; a scene-wide search runs only when it
    /// reaches 0 or below.
    /// </summary>
    private float _searchTimer;
    private ItemDrop _targetFood;
    /// <summary>
    /// Last TameTimeLeft seen, used as the baseline for spotting native progress; -1 means no
    /// reading yet.
    /// </summary>
    private float _lastObservedTimeLeft = -1f;
    private float _nativeObservationElapsed;
    private bool _nativeProgressConfirmed;
    private bool _fallbackActivated;
    private bool _observationLogged;
    /// <summary>
    /// The fallback starts on the first 3 s batch at which the observed total is 6 or more. Each
    /// batch is 9 ticks × 0.35 = 3.15 s, so the first batch (3.15) is only observed and the second
    /// (6.3) activates the fallback.
    /// </summary>
    private const float NativeObservationWindow = 6f;

    /// <summary>
    /// Reflection lookups resolve once per type. If a lookup is null, the matching step is skipped
    /// or done by writing the ZDO directly.
    /// </summary>
    private static readonly MethodInfo MoveToMethod = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
    private static readonly MethodInfo DecreaseRemainingTimeMethod = AccessTools.Method(typeof(Tameable), "DecreaseRemainingTime", new[] { typeof(float) });
    private static readonly MethodInfo GetRemainingTimeMethod = AccessTools.Method(typeof(Tameable), "GetRemainingTime", Type.EmptyTypes);
    private static readonly MethodInfo TameMethod = AccessTools.Method(typeof(Tameable), "Tame", Type.EmptyTypes);

    void Awake()
    {
        // The log below is written only when both the AI and the Tameable are present; without
        // them Update does nothing.
        _ai = GetComponent<MonsterAI>();
        _tameable = GetComponent<Tameable>();
        _nview = GetComponent<ZNetView>();

        if (_ai != null && _tameable != null)
        {
            Plugin.Log.LogInfo(
                "[BeastAI Feed] Runtime bridge awake: prefab=" +
                CleanName(gameObject.name) +
                "; AI=" + _ai.GetType().FullName +
                "; foods=" + (_ai.m_consumeItems != null ? _ai.m_consumeItems.Count : 0));
        }
    }

    void Update()
    {
        if (_ai == null || _tameable == null)
        {
            return;
        }

        // Throttles the logic to one tick per 0.35 s; the fixed 0.35 is also what the search and
        // fallback timers add or subtract.
        _timer -= Time.deltaTime;

        if (_timer > 0f)
        {
            return;
        }

        _timer = 0.35f;

        if (_ai.m_consumeItems == null || _ai.m_consumeItems.Count == 0)
        {
            return;
        }

        // Non-owners skip, so only one peer drives the shared ZDO. A missing or invalid view does
        // not block this path.
        if (_nview != null && _nview.IsValid() && !_nview.IsOwner())
        {
            return;
        }

        bool isHungry;

        // If IsHungry throws, the whole tick is skipped rather than guessing a state.
        try
        {
            isHungry = _tameable.IsHungry();
        }
        catch
        {
            return;
        }

        // Fed: any pending target is dropped and the search timer cleared, so the next hunger
        // searches at once.
        if (!isHungry)
        {
            _targetFood = null;
            _searchTimer = 0f;
            RunTamingFallbackTick();
            LogTamingProgress();

            return;
        }

        // Hunger resets all observation state, so the countdown after the next feeding is judged
        // afresh.
        _progressTickTimer = 0f;
        _lastObservedTimeLeft = -1f;
        _nativeObservationElapsed = 0f;
        _nativeProgressConfirmed = false;
        _fallbackActivated = false;
        _observationLogged = false;

        // Example: with m_consumeSearchInterval 10, a lost target triggers a search now, then at
        // most one more after 29 ticks (about 10.15 s). Intervals below 1 are raised to 1.
        if (!IsValidTarget(_targetFood))
        {
            _targetFood = null;
            _searchTimer -= 0.35f;

            if (_searchTimer <= 0f)
            {
                _searchTimer = Mathf.Max(1f, _ai.m_consumeSearchInterval);
                _targetFood = FindNearestAllowedFood(out _);
            }
        }

        if (_targetFood == null)
        {
            return;
        }

        float distance = Vector3.Distance(
            transform.position,
            _targetFood.transform.position);

        float searchRange = Mathf.Max(_ai.m_consumeRange, _ai.m_consumeSearchRange);

        // A target that is now outside the larger of the two ranges is dropped and searched for
        // again later.
        if (distance > searchRange)
        {
            _targetFood = null;
            return;
        }

        // Eat range has a 0.5 floor so a zero range can still be reached.
        float eatRange = Mathf.Max(0.5f, _ai.m_consumeRange);

        if (distance > eatRange)
        {
            // Stopping at 80% of the eat range leaves the creature inside it. For example, an
            // eatRange of 2 gives a stop distance of 1.6.
            TryMoveTo(_targetFood.transform.position, eatRange * 0.8f);

            if (Time.time >= _nextDiagnostic)
            {
                _nextDiagnostic = Time.time + 3f;

                Plugin.Log.LogInfo(
                    "[BeastAI Feed] Food detected: prefab=" +
                    CleanName(gameObject.name) +
                    "; food=" +
                    CleanName(_targetFood.gameObject.name) +
                    "; distance=" +
                    distance.ToString("0.00") +
                    "; eatRange=" +
                    eatRange.ToString("0.00") +
                    "; movingTowardFood=True");
            }

            return;
        }

        // The target is cleared before Consume, so a failed consume leads to a new search instead
        // of retrying the same drop.
        ItemDrop eatenTarget = _targetFood;
        _targetFood = null;

        Consume(eatenTarget, distance);
    }

    /// <summary>
    /// Applies the same filters as the search to a kept target on each tick, including that it
    /// still lies within the larger of the two ranges.
    /// </summary>
    private bool IsValidTarget(ItemDrop drop)
    {
        if (drop == null || !drop.gameObject.activeInHierarchy)
        {
            return false;
        }

        if (drop.m_itemData == null || drop.m_itemData.m_shared == null)
        {
            return false;
        }

        if (!IsAllowed(drop))
        {
            return false;
        }

        float max = Mathf.Max(_ai.m_consumeRange, _ai.m_consumeSearchRange);

        return Vector3.Distance(transform.position, drop.transform.position) <= max;
    }


    /// <summary>
    /// Called on each fed tick. It batches time into steps of about 3 s. It pauses while the
    /// creature is alerted, stays inactive once TameTimeLeft is seen falling by itself, and
    /// otherwise counts the value down after the observation window, taming at zero.
    /// </summary>
    private void RunTamingFallbackTick()
    {
        if (_tameable.IsTamed())
        {
            return;
        }

        // The timer keeps running even when the checks below return, so a failed batch is dropped
        // rather than carried over.
        _progressTickTimer += 0.35f;

        if (_progressTickTimer < 3f)
        {
            return;
        }

        float elapsed = _progressTickTimer;
        _progressTickTimer = 0f;

        // Stricter than Update: here the view must exist, be valid and be owned before the ZDO is
        // touched.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
        {
            return;
        }

        bool alerted = false;

        try
        {
            // An exception from IsAlerted is treated as not alerted, so taming can still go on.
            alerted = _ai.IsAlerted();
        }
        catch
        {
            alerted = false;
        }

        ZDO zdo = _nview.GetZDO();

        if (zdo == null)
        {
            return;
        }

        // -1 marks a missing key, since a real countdown is 0 or more.
        float before = zdo.GetFloat("TameTimeLeft", -1f);

        if (before < 0f)
        {
            // A creature fed before (a positive TameLastFeeding) but with no countdown gets a full
            // m_tamingTime countdown. One never fed is left alone.
            long lastFeeding = zdo.GetLong("TameLastFeeding", 0L);

            if (lastFeeding <= 0L)
            {
                if (Time.time >= _nextDiagnostic)
                {
                    _nextDiagnostic = Time.time + 3f;

                    Plugin.Log.LogWarning(
                        "[Adaptive Taming] Fed-state has no TameTimeLeft and no TameLastFeeding; countdown not initialized: prefab=" +
                        CleanName(gameObject.name));
                }

                return;
            }

            before = Mathf.Max(0f, _tameable.m_tamingTime);
            zdo.Set("TameTimeLeft", before);
            _lastObservedTimeLeft = before;
            _nativeObservationElapsed = 0f;
            _nativeProgressConfirmed = false;
            _fallbackActivated = false;
            _observationLogged = false;

            Plugin.Log.LogWarning(
                "[Adaptive Taming] Fed creature had no TameTimeLeft; initialized countdown: prefab=" +
                CleanName(gameObject.name) +
                "; TameTimeLeft=" + before.ToString("0.0") +
                "; TameLastFeeding=" + lastFeeding);
        }

        if (alerted)
        {
            if (Time.time >= _nextDiagnostic)
            {
                _nextDiagnostic = Time.time + 3f;

                Plugin.Log.LogInfo(
                    "[BeastAI Feed] Taming paused: prefab=" +
                    CleanName(gameObject.name) +
                    "; reason=alerted; TameTimeLeft=" +
                    before.ToString("0.0"));
            }

            // Moving the baseline forward while paused keeps the pause itself from later reading
            // as native progress.
            _lastObservedTimeLeft = before;
            return;
        }

        // A drop of more than 0.01 since the last reading counts as the game's own timer working;
        // smaller changes are ignored.
        if (_lastObservedTimeLeft >= 0f && before < _lastObservedTimeLeft - 0.01f)
        {
            if (!_nativeProgressConfirmed)
            {
                Plugin.Log.LogInfo(
                    "[Adaptive Taming] Native progress detected; fallback remains inactive: prefab=" +
                    CleanName(gameObject.name) +
                    "; previous=" +
                    _lastObservedTimeLeft.ToString("0.0") +
                    "; current=" +
                    before.ToString("0.0"));
            }

            _nativeProgressConfirmed = true;
            _fallbackActivated = false;
            _nativeObservationElapsed = 0f;
            _lastObservedTimeLeft = before;
            return;
        }

        // Once native progress has been seen, the fallback stays off until hunger or a new feeding
        // resets the flags.
        if (_nativeProgressConfirmed)
        {
            _lastObservedTimeLeft = before;
            return;
        }

        _nativeObservationElapsed += elapsed;

        // During the window the fallback only records the value, logging the start of observation
        // once.
        if (!_fallbackActivated && _nativeObservationElapsed < NativeObservationWindow)
        {
            if (!_observationLogged)
            {
                _observationLogged = true;

                Plugin.Log.LogInfo(
                    "[Adaptive Taming] Observing native timer before fallback: prefab=" +
                    CleanName(gameObject.name) +
                    "; window=" +
                    NativeObservationWindow.ToString("0") +
                    "s; TameTimeLeft=" +
                    before.ToString("0.0"));
            }

            _lastObservedTimeLeft = before;
            return;
        }

        if (!_fallbackActivated)
        {
            _fallbackActivated = true;

            Plugin.Log.LogWarning(
                "[Adaptive Taming] Native timer did not advance; fallback activated: prefab=" +
                CleanName(gameObject.name) +
                "; observed=" +
                _nativeObservationElapsed.ToString("0.0") + "s" +
                "; TameTimeLeft=" +
                before.ToString("0.0"));
        }

        try
        {
            // Decreases by the real batch length (for example 3.15). Without the reflected method,
            // it writes the clamped value straight to the ZDO.
            if (DecreaseRemainingTimeMethod != null)
            {
                DecreaseRemainingTimeMethod.Invoke(_tameable, new object[] { elapsed });
            }
            else
            {
                zdo.Set("TameTimeLeft", Mathf.Max(0f, before - elapsed));
            }

            // The result is read back so the new baseline reflects what was actually stored.
            float after = GetRemainingTimeMethod != null
                ? (float)GetRemainingTimeMethod.Invoke(_tameable, null)
                : zdo.GetFloat("TameTimeLeft", -1f);

            _lastObservedTimeLeft = after;

            Plugin.Log.LogInfo(
                "[BeastAI Feed] Fallback taming tick: prefab=" +
                CleanName(gameObject.name) +
                "; before=" + before.ToString("0.0") +
                "; after=" + after.ToString("0.0") +
                "; alerted=False");

            // Tame is invoked only when the countdown is used up and the creature is not already
            // tamed. The log reports the resulting state either way.
            if (after <= 0f && !_tameable.IsTamed())
            {
                if (TameMethod != null)
                {
                    TameMethod.Invoke(_tameable, null);
                }

                Plugin.Log.LogInfo(
                    "[BeastAI Feed] Taming completed by fallback: prefab=" +
                    CleanName(gameObject.name) +
                    "; tamed=" + _tameable.IsTamed());
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(
                "[BeastAI Feed] Fallback taming tick failed on " +
                CleanName(gameObject.name) +
                ": " + ex);
        }
    }

    /// <summary>
    /// Logs at most once per 15 s; the timer advances before the view checks, so a failed check
    /// still waits the full 15 s.
    /// </summary>
    private void LogTamingProgress()
    {
        if (_tameable.IsTamed())
        {
            return;
        }

        if (Time.time < _nextProgressDiagnostic)
        {
            return;
        }

        _nextProgressDiagnostic = Time.time + 15f;

        if (_nview == null || !_nview.IsValid())
        {
            return;
        }

        ZDO zdo = _nview.GetZDO();

        if (zdo == null)
        {
            return;
        }

        float timeLeft = zdo.GetFloat("TameTimeLeft", -1f);
        float tamingTime = _tameable.m_tamingTime;

        float progress = -1f;

        if (timeLeft >= 0f && tamingTime > 0f)
        {
            // Example: a tamingTime of 1800 with a TameTimeLeft of 1350 gives (1 − 0.75) × 100 =
            // 25%; the result is clamped to 0–100.
            progress = Mathf.Clamp01(1f - timeLeft / tamingTime) * 100f;
        }

        Plugin.Log.LogInfo(
            "[BeastAI Feed] Taming progress: prefab=" +
            CleanName(gameObject.name) +
            "; hungry=False" +
            "; TameTimeLeft=" + timeLeft.ToString("0.0") +
            "; tamingTime=" + tamingTime.ToString("0.0") +
            "; approxPercent=" + (progress >= 0f ? progress.ToString("0.0") : "unknown") +
            "; tamed=" + _tameable.IsTamed());
    }

    /// <summary>
    /// Scans every ItemDrop in the scene, keeping the closest one that passes the filters and lies
    /// within the larger of the two ranges; it returns null if none qualifies.
    /// </summary>
    private ItemDrop FindNearestAllowedFood(out float nearestDistance)
    {
        nearestDistance = float.MaxValue;

        ItemDrop nearest = null;
        float max = Mathf.Max(_ai.m_consumeRange, _ai.m_consumeSearchRange);
        Vector3 origin = transform.position;

        ItemDrop[] drops = UnityEngine.Object.FindObjectsByType<ItemDrop>(
            FindObjectsSortMode.None);

        foreach (ItemDrop drop in drops)
        {
            if (drop == null || !drop.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                continue;
            }

            if (!IsAllowed(drop))
            {
                continue;
            }

            float distance = Vector3.Distance(origin, drop.transform.position);

            // The strict comparison keeps the first drop found among equal distances.
            if (distance > max || distance >= nearestDistance)
            {
                continue;
            }

            nearest = drop;
            nearestDistance = distance;
        }

        return nearest;
    }

    /// <summary>
    /// A drop matches a listed item if the shared item name is equal or the cleaned prefab names
    /// are equal. Null entries are skipped, and a list with no usable entries matches nothing.
    /// </summary>
    private bool IsAllowed(ItemDrop drop)
    {
        string foodName = drop.m_itemData.m_shared.m_name;
        string foodPrefab = CleanName(drop.gameObject.name);

        foreach (ItemDrop candidate in _ai.m_consumeItems)
        {
            if (candidate == null ||
                candidate.m_itemData == null ||
                candidate.m_itemData.m_shared == null)
            {
                continue;
            }

            if (candidate.m_itemData.m_shared.m_name == foodName)
            {
                return true;
            }

            if (CleanName(candidate.gameObject.name) == foodPrefab)
            {
                return true;
            }
        }

        return false;
    }

    private void Consume(ItemDrop drop, float distance)
    {
        try
        {
            if (drop == null)
            {
                return;
            }

            // If no item could be removed from the drop, nothing else happens: no callback, no ZDO
            // write and no log.
            if (!drop.RemoveOne())
            {
                return;
            }

            if (_ai.m_onConsumedItem != null)
            {
                _ai.m_onConsumedItem(null);
            }

            if (_nview != null && _nview.IsValid())
            {
                ZDO zdo = _nview.GetZDO();

                if (zdo != null)
                {
                    // Network time is used when ZNet exists; otherwise UTC now supplies the ticks.
                    long tick = ZNet.instance != null
                        ? ZNet.instance.GetTime().Ticks
                        : DateTime.UtcNow.Ticks;

                    zdo.Set("TameLastFeeding", tick);

                    float remaining = zdo.GetFloat("TameTimeLeft", -1f);
                    bool initialized = false;

                    // A missing countdown starts at the full m_tamingTime, matching the fed-state
                    // initialisation in the fallback.
                    if (remaining < 0f)
                    {
                        remaining = _tameable.m_tamingTime;
                        zdo.Set("TameTimeLeft", remaining);
                        initialized = true;
                    }

                    // Eating starts a new observation cycle whose baseline is the current
                    // remaining time.
                    _lastObservedTimeLeft = remaining;
                    _nativeObservationElapsed = 0f;
                    _nativeProgressConfirmed = false;
                    _fallbackActivated = false;
                    _observationLogged = false;

                    Plugin.Log.LogInfo(
                        "[BeastAI Feed] Feeding state updated: TameLastFeeding=" +
                        tick +
                        "; TameTimeLeft=" +
                        remaining.ToString("0.0") +
                        "; initialized=" +
                        initialized +
                        "; tamingTime=" +
                        _tameable.m_tamingTime.ToString("0.0"));
                }
            }

            Plugin.Log.LogInfo(
                "[BeastAI Feed] CONSUMED: prefab=" +
                CleanName(gameObject.name) +
                "; food=" +
                CleanName(drop.gameObject.name) +
                "; distance=" +
                distance.ToString("0.00") +
                "; tamed=" +
                _tameable.IsTamed());
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(
                "[BeastAI Feed] Consume failed on " +
                CleanName(gameObject.name) +
                ": " +
                ex);
        }
    }

    private void TryMoveTo(Vector3 point, float stopDistance)
    {
        if (MoveToMethod == null)
        {
            return;
        }

        try
        {
            // The 0.35 passed as the time step matches the tick interval, and false is passed as
            // the last argument. Exceptions from the call are swallowed, so a failed move just
            // retries on the next tick.
            MoveToMethod.Invoke(_ai, new object[] { 0.35f, point, stopDistance, false });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Trims a name at the first '(' or space, whichever comes first. For example, "Boar(Clone)"
    /// becomes "Boar". Null or empty input gives an empty string.
    /// </summary>
    private static string CleanName(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }

        int parenthesis = name.IndexOf('(');
        int space = name.IndexOf(' ');
        int cut = -1;

        if (parenthesis >= 0)
        {
            cut = parenthesis;
        }

        if (space >= 0 && (cut < 0 || space < cut))
        {
            cut = space;
        }

        return cut >= 0 ? name.Substring(0, cut) : name;
    }
}
