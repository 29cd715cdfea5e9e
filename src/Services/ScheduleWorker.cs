/*
 * Runs a hosted background loop that switches stored outputs on and off according to the enabled
 * schedules in the database. At startup it deletes old fired-trigger records and reconciles output
 * status once. After that, each pass opens a fresh scope and context and checks the licence or
 * trial. It then records due start and stop triggers, disables finished schedules, and sets each
 * scheduled output to the OR of its schedules' active states. The pass returns the nearest future
 * trigger, and the loop sleeps until then, capped at five minutes, or 30 seconds when there is
 * none; the shared IScheduleWakeup wait may end sooner. When the licence check fails, every output
 * that is on is switched off and no schedule is evaluated.
 */
using ESP32_Controller.Data;
using ESP32_Controller.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace ESP32_Controller.Services
{
    /// <summary>
    /// Holds no schedule state between passes. Outputs, schedules and fired records are reloaded
    /// from the database on every pass, so edits made elsewhere take effect on the next pass.
    /// </summary>
    public class ScheduleWorker : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<ScheduleWorker> _logger;
        private readonly IScheduleWakeup _wakeup;
        /// <summary>
        /// Upper bound on one sleep, so a pass runs at least every five minutes even when the next
        /// trigger is far off. A trigger 12 minutes away is reached after sleeps of 5, 5 and 2
        /// minutes, with a pass between each.
        /// </summary>
        private static readonly TimeSpan MaxSleep = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Age beyond which fired-trigger records are deleted. Pruning runs only once, at startup.
        /// </summary>
        private static readonly TimeSpan PruneOlderThan = TimeSpan.FromHours(48);

        /// <summary>
        /// The licence service and the context factory are resolved from a new scope on each pass,
        /// so only the scope factory, the logger and the wakeup are held.
        /// </summary>
        public ScheduleWorker(
            IServiceScopeFactory scopeFactory,
            ILogger<ScheduleWorker> logger,
            IScheduleWakeup wakeup)
        {
            _scopeFactory = scopeFactory;
            _logger = logger;
            _wakeup = wakeup;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("ScheduleWorker started.");

            // Pruning and reconciliation run once before the loop, and both log and swallow their
            // own errors, so a failure there does not stop the worker. Reconciliation puts outputs
            // into their scheduled state right after a restart, even if no trigger is due at that
            // moment.
            await PruneFiredTriggersAsync(stoppingToken);
            await ReconcileOutputStatesAsync(stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    DateTime? nextDue = await ProcessSchedulesAsync(stoppingToken);

                    if (nextDue.HasValue)
                    {
                        // nextDue and DateTime.Now are both local times, since every schedule time
                        // is built from DateTime.Now. A due time that has already passed by now
                        // clamps to zero, so the next pass runs at once.
                        TimeSpan wait = nextDue.Value - DateTime.Now;
                        if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
                        if (wait > MaxSleep) wait = MaxSleep;

                        try
                        {
                            // A true result means the wait ended before its timeout, which is
                            // logged as a schedule change. Either way the loop goes straight to
                            // the next pass.
                            bool woken = await _wakeup.WaitAsync(wait, stoppingToken);
                            if (woken)
                                _logger.LogInformation("ScheduleWorker woken early by schedule change.");
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation during the timed wait ends the loop instead of being
                            // logged as an error.
                            break;
                        }
                    }
                    else
                    {
                        // With no future trigger, including when the licence is inactive or no
                        // schedule is enabled, the loop polls every 30 seconds, or sooner when a
                        // schedule change signals the wakeup.
                        await _wakeup.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Catches cancellation thrown from processing or from the 30-second wait,
                    // which the inner catch does not cover.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged and followed by a 5-second pause, so a
                    // persistent error such as an unreachable database retries at a bounded rate
                    // instead of spinning.
                    _logger.LogError(ex, "Error inside ScheduleWorker loop.");
                    await DelaySafely(TimeSpan.FromSeconds(5), stoppingToken);
                }
            }

            _logger.LogInformation("ScheduleWorker stopped.");
        }

        // Processes all due schedule triggers and returns the next due time,
        // or null when there are no upcoming triggers.
        private async Task<DateTime?> ProcessSchedulesAsync(CancellationToken stoppingToken)
        {
            // A new scope and context per pass means no tracked entity outlives the pass, so each
            // pass reads current rows.
            using var scope = _scopeFactory.CreateScope();
            var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();
            bool appAllowedToRun = await licenseService.IsLicensedOrTrialActiveAsync();
            var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>();
            await using var db = await dbFactory.CreateDbContextAsync(stoppingToken);

            // One timestamp serves every comparison and every write in the pass, so all schedules
            // are judged against the same instant.
            DateTime now = DateTime.Now;

            if (!appAllowedToRun)
            {
                // Only outputs that are on are loaded and changed, so once all are off, repeated
                // unlicensed passes write nothing. Returning null makes the loop poll every 30
                // seconds until the licence check passes.
                var outputsToTurnOff = await db.RoleOutputs.Where(o => o.Status).ToListAsync(stoppingToken);
                if (outputsToTurnOff.Count > 0)
                {
                    foreach (var output in outputsToTurnOff)
                    {
                        output.Status = false;
                        output.LastStatusWrittenAt = now;
                    }
                    await db.SaveChangesAsync(stoppingToken);
                    _logger.LogWarning("License/trial inactive. ScheduleWorker turned {Count} output(s) OFF and skipped schedule processing.", outputsToTurnOff.Count);
                }
                return null;
            }

            // All outputs are loaded, not only scheduled ones, because the desired-state step
            // walks the whole list.
            List<RoleOutput> outputs = await db.RoleOutputs.ToListAsync(stoppingToken);
            var schedules = await db.OutputSchedules
                .Where(s => s.IsEnabled)
                .ToListAsync(stoppingToken);

            // With no enabled schedules nothing is fired or reconciled, and every output keeps its
            // current status.
            if (schedules.Count == 0)
                return null;

            // Loads fired records from midnight two days back onward; at 10:00 the cutoff is 00:00
            // two days earlier. The key of schedule id, trigger time and trigger type identifies
            // one occurrence of a start or a stop.
            var cutoff = now.Date.AddDays(-2);
            var recentFired = await db.FiredTriggers
                .Where(f => f.FiredAt >= cutoff)
                .Select(f => new { f.ScheduleId, f.TriggerTime, f.TriggerType })
                .ToListAsync(stoppingToken);
            var firedSet = new HashSet<(int, DateTime, int)>(
                recentFired.Select(f => (f.ScheduleId, f.TriggerTime, f.TriggerType)));

            bool stateChanged = false;
            var firedNow = new List<FiredTrigger>();
            DateTime? nextDue = null;

            foreach (var schedule in schedules)
            {
                // A schedule whose output row is missing gets no triggers and is not disabled. It
                // still reaches ComputeDesiredOutputStates, where its entry matches no loaded
                // output and has no effect.
                var output = outputs.FirstOrDefault(o => o.OutputId == schedule.OutputId);
                if (output == null)
                {
                    _logger.LogWarning("Schedule {ScheduleId} references missing Output {OutputId}.",
                        schedule.ScheduleId, schedule.OutputId);
                    continue;
                }

                var upcoming = GetUpcomingTriggers(schedule, now);

                foreach (var trigger in upcoming)
                {
                    // A trigger is due when its time is at or before now. GetUpcomingTriggers
                    // returns none older than 5 seconds, so a due trigger stays visible for about
                    // 5 seconds, and the set keeps it from being recorded twice in that span. A
                    // start at 08:00:00 is recorded by a pass at 08:00:00.3 and skipped by a pass
                    // at 08:00:02.
                    if (trigger.TriggerTime <= now)
                    {
                        var key = (trigger.ScheduleId, trigger.TriggerTime, (int)trigger.TriggerType);
                        if (!firedSet.Contains(key))
                        {
                            // The key also goes into the set, so a repeat of it later in this pass
                            // is not recorded again.
                            firedSet.Add(key);
                            // The record does not switch the output. Output status is set only by
                            // the desired-state step below.
                            firedNow.Add(new FiredTrigger
                            {
                                ScheduleId = trigger.ScheduleId,
                                TriggerTime = trigger.TriggerTime,
                                TriggerType = (int)trigger.TriggerType,
                                FiredAt = now
                            });
                            stateChanged = true;
                            _logger.LogInformation(
                                "Fired {TriggerType} for Schedule {ScheduleId}, Output {OutputId} at {TriggerTime}.",
                                trigger.TriggerType, trigger.ScheduleId, trigger.OutputId, trigger.TriggerTime);
                        }
                    }
                    else
                    {
                        // Keeps the earliest future trigger across all schedules, which becomes
                        // the loop's sleep target.
                        if (!nextDue.HasValue || trigger.TriggerTime < nextDue.Value)
                            nextDue = trigger.TriggerTime;
                    }
                }

                // A schedule disabled here still takes part in the desired-state pass below, where
                // it is no longer active, so its output goes OFF unless another schedule holds it
                // ON. From the next pass on it is not loaded.
                if (ShouldAutoDisableSchedule(schedule, now))
                {
                    schedule.IsEnabled = false;
                    stateChanged = true;
                    _logger.LogInformation("Schedule {ScheduleId} auto-disabled after completion/end time.", schedule.ScheduleId);
                }
            }

            if (firedNow.Count > 0)
                db.FiredTriggers.AddRange(firedNow);

            // Several schedules on one output combine with OR: the output is on if any of them is
            // active, and off if none is. Outputs that have no schedule in this pass are missing
            // from the result and keep their status.
            var desiredStates = ComputeDesiredOutputStates(outputs, schedules, now);
            foreach (var output in outputs)
            {
                // Outputs missing from desiredStates because no enabled schedule drives them are
                // left alone. LastStatusWrittenAt changes only when the status actually flips.
                if (desiredStates.TryGetValue(output.OutputId, out bool desired) && output.Status != desired)
                {
                    output.Status = desired;
                    output.LastStatusWrittenAt = now;
                    stateChanged = true;
                    _logger.LogInformation("Output {OutputId} state reconciled to {State}.",
                        output.OutputId, desired ? "ON" : "OFF");
                }
            }

            // One save writes the fired records, the disabled schedules and the output changes
            // together. HasChanges also catches tracked edits that the flags do not cover.
            if (stateChanged || firedNow.Count > 0 || db.ChangeTracker.HasChanges())
                await db.SaveChangesAsync(stoppingToken);

            return nextDue;
        }

        private async Task PruneFiredTriggersAsync(CancellationToken stoppingToken)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>();
                await using var db = await dbFactory.CreateDbContextAsync(stoppingToken);
                // Deletes records whose FiredAt is more than 48 hours old; at 12:00 the cutoff is
                // 12:00 two days earlier. Matching rows are loaded and then removed.
                DateTime cutoff = DateTime.Now - PruneOlderThan;
                var old = await db.FiredTriggers.Where(f => f.FiredAt < cutoff).ToListAsync(stoppingToken);
                if (old.Count > 0)
                {
                    db.FiredTriggers.RemoveRange(old);
                    await db.SaveChangesAsync(stoppingToken);
                    _logger.LogInformation("Pruned {Count} old FiredTrigger records.", old.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error pruning FiredTriggers.");
            }
        }

        /// <summary>
        /// Startup form of the state step in ProcessSchedulesAsync, without trigger handling. It
        /// writes no fired records, disables finished schedules and sets each scheduled output to
        /// its schedules' combined state. A trigger due at this moment is recorded by the first
        /// loop pass instead.
        /// </summary>
        private async Task ReconcileOutputStatesAsync(CancellationToken stoppingToken)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();
                bool appAllowedToRun = await licenseService.IsLicensedOrTrialActiveAsync();
                var dbFactory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<AppDbContext>>();
                await using var db = await dbFactory.CreateDbContextAsync(stoppingToken);
                DateTime now = DateTime.Now;

                if (!appAllowedToRun)
                {
                    // Same licence handling as ProcessSchedulesAsync: outputs that are on are
                    // switched off and schedules are not evaluated.
                    var outputsToTurnOff = await db.RoleOutputs.Where(o => o.Status).ToListAsync(stoppingToken);
                    if (outputsToTurnOff.Count > 0)
                    {
                        foreach (var output in outputsToTurnOff)
                        {
                            output.Status = false;
                            output.LastStatusWrittenAt = now;
                        }
                        await db.SaveChangesAsync(stoppingToken);
                        _logger.LogWarning("License/trial inactive during startup reconciliation. Turned {Count} output(s) OFF.", outputsToTurnOff.Count);
                    }
                    return;
                }

                List<RoleOutput> outputs = await db.RoleOutputs.ToListAsync(stoppingToken);
                var schedules = await db.OutputSchedules.Where(s => s.IsEnabled).ToListAsync(stoppingToken);
                bool changed = false;

                foreach (var schedule in schedules)
                {
                    if (ShouldAutoDisableSchedule(schedule, now))
                    {
                        schedule.IsEnabled = false;
                        changed = true;
                    }
                }

                // As in ProcessSchedulesAsync, schedules just disabled above are still in the list
                // and count as inactive.
                var states = ComputeDesiredOutputStates(outputs, schedules, now);
                foreach (var output in outputs)
                {
                    if (states.TryGetValue(output.OutputId, out bool desired) && output.Status != desired)
                    {
                        output.Status = desired;
                        output.LastStatusWrittenAt = now;
                        changed = true;
                    }
                }

                if (changed)
                    await db.SaveChangesAsync(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during startup reconciliation.");
            }
        }

        /// <summary>
        /// Maps output id to desired status. Because an entry set to true is never reset to false,
        /// schedule order does not matter. If schedule A is inactive and schedule B is active on
        /// output 3, output 3 is on whichever comes first.
        /// </summary>
        private static Dictionary<int, bool> ComputeDesiredOutputStates(
            List<RoleOutput> outputs,
            List<OutputSchedule> schedules,
            DateTime now)
        {
            var desired = new Dictionary<int, bool>();
            foreach (var schedule in schedules)
            {
                // Callers pass the schedules that were enabled when the pass began, including any
                // expired or finished on this pass. Each defaults its output to off, and any one
                // active schedule turns it on.
                if (!desired.ContainsKey(schedule.OutputId))
                    desired[schedule.OutputId] = false;

                if (IsCurrentlyActive(schedule, now))
                    desired[schedule.OutputId] = true;
            }
            return desired;
        }

        // Returns start/stop triggers near 'now' for a single schedule.
        private static List<ScheduleTrigger> GetUpcomingTriggers(OutputSchedule schedule, DateTime now)
        {
            // An expired schedule yields no triggers, so it adds nothing to nextDue. Mode names
            // match exactly and case-sensitively, and any other mode gives no triggers.
            if (IsScheduleExpired(schedule, now))
                return new List<ScheduleTrigger>();

            return schedule.ScheduleMode switch
            {
                "Window" => GetWindowTriggers(schedule, now),
                "Interval" => GetIntervalTriggers(schedule, now),
                _ => new List<ScheduleTrigger>()
            };
        }

        /// <summary>
        /// Expands a Window schedule into start and stop triggers from 5 seconds ago onward, going
        /// date by date from yesterday forward, and returns at most the 6 earliest. An unparseable
        /// start or end time gives no triggers.
        /// </summary>
        private static List<ScheduleTrigger> GetWindowTriggers(OutputSchedule schedule, DateTime now)
        {
            var triggers = new List<ScheduleTrigger>();

            if (!TryParseTime(schedule.StartTime, out TimeSpan start)) return triggers;
            if (!TryParseTime(schedule.EndTime, out TimeSpan end)) return triggers;

            foreach (var candidateDate in CandidateDates(now))
            {
                if (!OccursOnDate(schedule, candidateDate)) continue;

                var startTime = candidateDate.Add(start);
                var endTime = candidateDate.Add(end);
                // An end at or before the start means the window crosses midnight: 22:00 to 06:00
                // on a date runs until 06:00 the next day. Equal start and end times give a full
                // 24-hour window.
                if (endTime <= startTime)
                    endTime = endTime.AddDays(1);

                if (schedule.ScheduleEndsAt.HasValue)
                {
                    // A window starting after ScheduleEndsAt is dropped, and one running past it
                    // is cut short at that time.
                    if (startTime > schedule.ScheduleEndsAt.Value) continue;
                    if (endTime > schedule.ScheduleEndsAt.Value)
                        endTime = schedule.ScheduleEndsAt.Value;
                }

                // The 5-second lookback keeps a trigger that has just passed in the list, so the
                // next pass can still record it.
                if (startTime >= now.AddSeconds(-5))
                    triggers.Add(Trigger(schedule, ScheduleTriggerType.Start, startTime));

                // A stop equal to its start, which the cut at ScheduleEndsAt can produce, is not
                // added.
                if (endTime >= now.AddSeconds(-5) && endTime > startTime)
                    triggers.Add(Trigger(schedule, ScheduleTriggerType.Stop, endTime));

                // The count is checked after each date, and a date can add two triggers, so it can
                // reach 7; Take(6) below trims it. A daily schedule breaks here after a few dates,
                // while a schedule with rare dates may scan all 372.
                if (triggers.Count >= 6)
                    break;
            }

            // The ScheduleEndsAt filter repeats the earlier cut. Triggers are sorted by time
            // before the cap is applied.
            return triggers
                .Where(t => !schedule.ScheduleEndsAt.HasValue || t.TriggerTime <= schedule.ScheduleEndsAt.Value)
                .OrderBy(t => t.TriggerTime)
                .Take(6)
                .ToList();
        }

        /// <summary>
        /// Interval mode repeats a cycle of duration minutes on followed by interval minutes off,
        /// starting at the anchor time on each date the schedule occurs. Anchor 06:00, interval 45
        /// and duration 15 give a 60-minute cycle: on 06:00–06:15, then 07:00–07:15, and so on. A
        /// missing or non-positive setting gives no triggers.
        /// </summary>
        private static List<ScheduleTrigger> GetIntervalTriggers(OutputSchedule schedule, DateTime now)
        {
            var triggers = new List<ScheduleTrigger>();

            if (!TryParseTime(schedule.AnchorStartTime, out TimeSpan anchorTime)) return triggers;
            if (!schedule.IntervalMinutes.HasValue || schedule.IntervalMinutes.Value <= 0) return triggers;
            if (!schedule.RunDurationMinutes.HasValue || schedule.RunDurationMinutes.Value <= 0) return triggers;

            int interval = schedule.IntervalMinutes.Value;
            int duration = schedule.RunDurationMinutes.Value;
            int cycle = interval + duration;

            foreach (var candidateDate in CandidateDates(now))
            {
                if (!OccursOnDate(schedule, candidateDate)) continue;

                var anchor = candidateDate.Add(anchorTime);
                if (schedule.ScheduleEndsAt.HasValue && anchor > schedule.ScheduleEndsAt.Value) continue;
                // A date's cycles run until the next day's anchor, as in IsCurrentlyActive, so a
                // date whose cycles have ended is skipped.
                var nextAnchor = anchor.AddDays(1);
                if (nextAnchor <= now) continue;

                int startIndex;
                if (now < anchor)
                {
                    startIndex = 0;
                }
                else
                {
                    // startIndex is the cycle that contains now. With the example settings at
                    // 08:20, 140 elapsed minutes over a 60-minute cycle floor to 2, the 08:00
                    // cycle, whose 08:15 stop is already too old. The 09:00 start is the next
                    // trigger. Five cycles are expanded from startIndex.
                    startIndex = (int)Math.Floor((now - anchor).TotalMinutes / cycle);
                    if (startIndex < 0) startIndex = 0;
                }

                for (int i = startIndex; i <= startIndex + 4; i++)
                {
                    var startTime = anchor.AddMinutes(i * cycle);
                    var stopTime = startTime.AddMinutes(duration);

                    // A cycle starting at or after the next day's anchor belongs to that day, and
                    // a run crossing that anchor is cut off at it.
                    if (startTime >= nextAnchor) break;
                    if (stopTime > nextAnchor)
                        stopTime = nextAnchor;

                    if (schedule.ScheduleEndsAt.HasValue)
                    {
                        // No later cycle can start after ScheduleEndsAt, so the loop stops; a run
                        // crossing it is cut short.
                        if (startTime > schedule.ScheduleEndsAt.Value) break;
                        if (stopTime > schedule.ScheduleEndsAt.Value)
                            stopTime = schedule.ScheduleEndsAt.Value;
                    }

                    // Uses the same 5-second lookback and the same rule against zero-length stops
                    // as window triggers.
                    if (startTime >= now.AddSeconds(-5))
                        triggers.Add(Trigger(schedule, ScheduleTriggerType.Start, startTime));

                    if (stopTime >= now.AddSeconds(-5) && stopTime > startTime)
                        triggers.Add(Trigger(schedule, ScheduleTriggerType.Stop, stopTime));
                }

                // Dates are expanded in order until one gives a future trigger. Yesterday's cycles
                // that run past midnight continue until today's anchor, where today's take over.
                if (triggers.Any(t => t.TriggerTime > now))
                    break;
            }

            // Sorted by time with no count cap: up to five cycles from each date that was
            // expanded.
            return triggers
                .Where(t => !schedule.ScheduleEndsAt.HasValue || t.TriggerTime <= schedule.ScheduleEndsAt.Value)
                .OrderBy(t => t.TriggerTime)
                .ToList();
        }

        // Returns dates to check: up to 1 day back (for cross-midnight windows)
        // through 370 days ahead (covers monthly and yearly schedules).
        private static IEnumerable<DateTime> CandidateDates(DateTime now)
        {
            // Dates are yielded lazily, so callers that break early never build the rest. The full
            // sequence is 372 dates, with yesterday first.
            yield return now.Date.AddDays(-1);
            for (int i = 0; i <= 370; i++)
                yield return now.Date.AddDays(i);
        }

        /// <summary>
        /// Decides whether the schedule's recurrence allows a date. Only the date part counts.
        /// </summary>
        private static bool OccursOnDate(OutputSchedule schedule, DateTime date)
        {
            date = date.Date;
            // Recurrence names match exactly, and unknown names never occur. SelectedWeekdays and
            // Weekly both test the DaysOfWeek list; IsWeekdayMatch already rejects a blank list,
            // so the extra check on Weekly gives the same result. A DayOfMonth a month lacks never
            // matches there: 31 skips 30-day months and February instead of moving to the last
            // day, and a 29 February yearly schedule occurs only in leap years.
            return schedule.RecurrenceType switch
            {
                "OneTime" => schedule.OneTimeDate.HasValue && schedule.OneTimeDate.Value.Date == date,
                "Daily" => true,
                "SelectedWeekdays" => IsWeekdayMatch(schedule.DaysOfWeek, date.DayOfWeek),
                "Weekly" => !string.IsNullOrWhiteSpace(schedule.DaysOfWeek)
                            && IsWeekdayMatch(schedule.DaysOfWeek, date.DayOfWeek),
                "Monthly" => schedule.DayOfMonth.HasValue
                            && schedule.DayOfMonth.Value >= 1
                            && schedule.DayOfMonth.Value <= DateTime.DaysInMonth(date.Year, date.Month)
                            && date.Day == schedule.DayOfMonth.Value,
                "Yearly" => schedule.MonthOfYear.HasValue
                            && schedule.DayOfMonth.HasValue
                            && date.Month == schedule.MonthOfYear.Value
                            && date.Day == schedule.DayOfMonth.Value
                            && schedule.DayOfMonth.Value <= DateTime.DaysInMonth(date.Year, schedule.MonthOfYear.Value),
                _ => false
            };
        }

        /// <summary>
        /// Says whether the schedule holds its output on at now, using the same windows and cycles
        /// that the trigger expanders produce. Each span is half-open: on from its start, and off
        /// at the end instant itself.
        /// </summary>
        private static bool IsCurrentlyActive(OutputSchedule schedule, DateTime now)
        {
            if (IsScheduleExpired(schedule, now)) return false;

            if (schedule.ScheduleMode == "Window")
            {
                if (!TryParseTime(schedule.StartTime, out TimeSpan start)) return false;
                if (!TryParseTime(schedule.EndTime, out TimeSpan end)) return false;

                // Yesterday's window is checked too, since one that crosses midnight is still
                // active until its end today.
                foreach (var date in new[] { now.Date.AddDays(-1), now.Date })
                {
                    if (!OccursOnDate(schedule, date)) continue;

                    var startTime = date.Add(start);
                    var endTime = date.Add(end);
                    if (endTime <= startTime)
                        endTime = endTime.AddDays(1);

                    if (schedule.ScheduleEndsAt.HasValue && endTime > schedule.ScheduleEndsAt.Value)
                        endTime = schedule.ScheduleEndsAt.Value;

                    if (now >= startTime && now < endTime)
                        return true;
                }

                return false;
            }

            if (schedule.ScheduleMode == "Interval")
            {
                if (!TryParseTime(schedule.AnchorStartTime, out TimeSpan anchorTime)) return false;
                if (!schedule.IntervalMinutes.HasValue || schedule.IntervalMinutes.Value <= 0) return false;
                if (!schedule.RunDurationMinutes.HasValue || schedule.RunDurationMinutes.Value <= 0) return false;

                int interval = schedule.IntervalMinutes.Value;
                int duration = schedule.RunDurationMinutes.Value;
                int cycle = interval + duration;
                var anchor = now.Date.Add(anchorTime);
                // Before today's anchor, yesterday's cycles carry on, as in GetIntervalTriggers;
                // they count only when yesterday is a date the schedule occurs on.
                if (now < anchor) anchor = anchor.AddDays(-1);
                if (!OccursOnDate(schedule, anchor)) return false;

                double elapsed = (now - anchor).TotalMinutes;
                // Anchor 06:00, interval 45, duration 15 and now 07:10 give 70 elapsed minutes and
                // cycle index 1. That cycle runs from 07:00 to 07:15, so the schedule is active.
                // At 07:20 the same cycle has ended and the result is off.
                int cycleIndex = (int)Math.Floor(elapsed / cycle);
                if (cycleIndex < 0) return false;

                var startTime = anchor.AddMinutes(cycleIndex * cycle);
                var stopTime = startTime.AddMinutes(duration);

                if (schedule.ScheduleEndsAt.HasValue && stopTime > schedule.ScheduleEndsAt.Value)
                    stopTime = schedule.ScheduleEndsAt.Value;

                return now >= startTime && now < stopTime;
            }

            return false;
        }

        /// <summary>
        /// Expiry is inclusive: at exactly ScheduleEndsAt the schedule is no longer active and
        /// yields no triggers.
        /// </summary>
        private static bool IsScheduleExpired(OutputSchedule schedule, DateTime now)
            => schedule.ScheduleEndsAt.HasValue && now >= schedule.ScheduleEndsAt.Value;

        /// <summary>
        /// A schedule is disabled once ScheduleEndsAt is reached, or, for a OneTime schedule with a
        /// date, once its single occurrence is over. Other recurrences never finish on their own,
        /// and an unparseable time or an invalid interval keeps a OneTime schedule enabled.
        /// </summary>
        private static bool ShouldAutoDisableSchedule(OutputSchedule schedule, DateTime now)
        {
            if (schedule.ScheduleEndsAt.HasValue && now >= schedule.ScheduleEndsAt.Value)
                return true;

            if (schedule.RecurrenceType == "OneTime" && schedule.OneTimeDate.HasValue)
            {
                var occurrenceDate = schedule.OneTimeDate.Value.Date;

                if (schedule.ScheduleMode == "Window")
                {
                    if (!TryParseTime(schedule.StartTime, out TimeSpan start)) return false;
                    if (!TryParseTime(schedule.EndTime, out TimeSpan end)) return false;

                    var startTime = occurrenceDate.Add(start);
                    var endTime = occurrenceDate.Add(end);
                    if (endTime <= startTime)
                        endTime = endTime.AddDays(1);

                    if (schedule.ScheduleEndsAt.HasValue && endTime > schedule.ScheduleEndsAt.Value)
                        endTime = schedule.ScheduleEndsAt.Value;

                    // The extra 5 seconds keeps the schedule enabled for the whole span in which
                    // its stop trigger is still returned.
                    return now > endTime.AddSeconds(5);
                }

                if (schedule.ScheduleMode == "Interval")
                {
                    if (!TryParseTime(schedule.AnchorStartTime, out TimeSpan anchorTime)) return false;
                    if (!schedule.IntervalMinutes.HasValue || schedule.IntervalMinutes.Value <= 0) return false;
                    if (!schedule.RunDurationMinutes.HasValue || schedule.RunDurationMinutes.Value <= 0) return false;

                    // The end point is the following day's anchor plus one run duration. For an
                    // occurrence on day D with anchor 06:00 and duration 15, the schedule is
                    // disabled after 06:15:05 on day D+1, or sooner if ScheduleEndsAt comes first.
                    var finalStart = occurrenceDate.AddDays(1).Add(anchorTime);
                    var finalEnd = finalStart.AddMinutes(schedule.RunDurationMinutes.Value);

                    if (schedule.ScheduleEndsAt.HasValue && schedule.ScheduleEndsAt.Value < finalEnd)
                        finalEnd = schedule.ScheduleEndsAt.Value;

                    return now > finalEnd.AddSeconds(5);
                }
            }

            return false;
        }

        /// <summary>
        /// DaysOfWeek is a comma-separated list whose entries are trimmed, with blanks dropped, so
        /// "Mon, wed,,Friday" matches Monday, Wednesday and Friday. An entry that does not parse is
        /// ignored instead of failing the whole match.
        /// </summary>
        private static bool IsWeekdayMatch(string days, DayOfWeek current)
        {
            if (string.IsNullOrWhiteSpace(days)) return false;
            foreach (var raw in days.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (TryParseDayOfWeek(raw, out DayOfWeek day) && day == current)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Full day names in any case, and numeric strings, go through Enum.TryParse, where 0 is
        /// Sunday. Otherwise the listed three- and four-letter abbreviations are accepted. On
        /// failure day holds Sunday but the result is false, so callers must check the result.
        /// </summary>
        private static bool TryParseDayOfWeek(string value, out DayOfWeek day)
        {
            day = DayOfWeek.Sunday;
            if (Enum.TryParse(value, true, out DayOfWeek parsed)) { day = parsed; return true; }

            switch (value.Trim().ToLowerInvariant())
            {
                case "sun": day = DayOfWeek.Sunday; return true;
                case "mon": day = DayOfWeek.Monday; return true;
                case "tue": case "tues": day = DayOfWeek.Tuesday; return true;
                case "wed": day = DayOfWeek.Wednesday; return true;
                case "thu": case "thur": case "thurs": day = DayOfWeek.Thursday; return true;
                case "fri": day = DayOfWeek.Friday; return true;
                case "sat": day = DayOfWeek.Saturday; return true;
                default: return false;
            }
        }

        /// <summary>
        /// Tries TimeOnly parsing in the current culture first, which accepts values such as 14:30,
        /// then TimeSpan parsing for strings TimeOnly rejects. Null or blank text fails.
        /// </summary>
        private static bool TryParseTime(string value, out TimeSpan time)
        {
            time = default;
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (TimeOnly.TryParse(value, out TimeOnly parsed))
            {
                time = parsed.ToTimeSpan();
                return true;
            }
            return TimeSpan.TryParse(value, out time);
        }

        /// <summary>
        /// In-memory trigger built by the expanders. Only the schedule id, time and type are
        /// stored, as a FiredTrigger.
        /// </summary>
        private sealed class ScheduleTrigger
        {
            public int ScheduleId { get; set; }
            public int OutputId { get; set; }
            public ScheduleTriggerType TriggerType { get; set; }
            public DateTime TriggerTime { get; set; }
        }

        /// <summary>
        /// The numeric value, Start 0 and Stop 1, is what FiredTrigger stores and what the dedupe
        /// key uses, so reordering these would stop keys from matching saved records.
        /// </summary>
        private enum ScheduleTriggerType { Start, Stop }

        /// <summary>
        /// Copies the schedule and output ids onto a new trigger. The output id is used only in the
        /// fired-trigger log message.
        /// </summary>
        private static ScheduleTrigger Trigger(OutputSchedule schedule, ScheduleTriggerType type, DateTime time)
            => new ScheduleTrigger
            {
                ScheduleId = schedule.ScheduleId,
                OutputId = schedule.OutputId,
                TriggerType = type,
                TriggerTime = time
            };

        /// <summary>
        /// A zero or negative delay becomes 200 milliseconds, so the error path always pauses.
        /// Cancellation makes Task.Delay throw instead of completing.
        /// </summary>
        private static async Task DelaySafely(TimeSpan delay, CancellationToken ct)
        {
            if (delay <= TimeSpan.Zero)
                delay = TimeSpan.FromMilliseconds(200);

            await Task.Delay(delay, ct);
        }
    }
}
