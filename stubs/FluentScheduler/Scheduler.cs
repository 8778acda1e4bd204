// Stand-in for the FluentScheduler package (not served here): a small working scheduler with only
// the members the player calls. Each schedule runs on a timer against the local clock.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FluentScheduler
{
    /// <summary>
    /// A unit of scheduled work.
    /// </summary>
    public interface IJob
    {
        void Execute();
    }

    /// <summary>
    /// Holds the schedules that JobManager starts.
    /// </summary>
    public class Registry
    {
        internal List<Schedule> Schedules { get; } = new List<Schedule>();

        public Schedule Schedule(IJob job)
        {
            var schedule = new Schedule(job);
            Schedules.Add(schedule);
            return schedule;
        }
    }

    /// <summary>
    /// When a job first runs and, if it recurs, when it runs next.
    /// </summary>
    public class Schedule
    {
        private int _running;

        internal Schedule(IJob job)
        {
            Job = job;
            FirstRun = now => now;
        }

        internal IJob Job { get; }
        internal bool Reentrant { get; private set; } = true;
        internal Func<DateTime, DateTime> FirstRun { get; set; }
        internal Func<DateTime, DateTime> NextRun { get; set; }
        internal Timer Timer { get; set; }

        public Schedule NonReentrant()
        {
            Reentrant = false;
            return this;
        }

        public Schedule ToRunNow()
        {
            FirstRun = now => now;
            return this;
        }

        public Schedule ToRunOnceAt(int hours, int minutes)
        {
            FirstRun = now => NextAt(now, hours, minutes, 1);
            return this;
        }

        public Schedule ToRunOnceAt(DateTime time)
        {
            FirstRun = now => time;
            return this;
        }

        public TimeUnit ToRunEvery(int interval) => new TimeUnit(this, interval, true);

        public TimeUnit AndEvery(int interval) => new TimeUnit(this, interval, false);

        internal static DateTime NextAt(DateTime now, int hours, int minutes, int days)
        {
            var time = now.Date.AddHours(hours).AddMinutes(minutes);
            return time < now ? time.AddDays(days) : time;
        }

        internal bool TryEnter() => Reentrant || Interlocked.CompareExchange(ref _running, 1, 0) == 0;

        internal void Exit() => Interlocked.Exchange(ref _running, 0);
    }

    /// <summary>
    /// The interval of a recurring schedule.
    /// </summary>
    public class TimeUnit
    {
        private readonly Schedule _schedule;
        private readonly int _interval;
        private readonly bool _startsAfterInterval;

        internal TimeUnit(Schedule schedule, int interval, bool startsAfterInterval)
        {
            _schedule = schedule;
            _interval = interval;
            _startsAfterInterval = startsAfterInterval;
        }

        public void Seconds() => Every(TimeSpan.FromSeconds(_interval));

        public void Minutes() => Every(TimeSpan.FromMinutes(_interval));

        public void Hours() => Every(TimeSpan.FromHours(_interval));

        public DayUnit Days()
        {
            Every(TimeSpan.FromDays(_interval));
            return new DayUnit(_schedule, _interval);
        }

        private void Every(TimeSpan interval)
        {
            _schedule.NextRun = last => last + interval;
            if (_startsAfterInterval)
            {
                _schedule.FirstRun = now => now + interval;
            }
        }
    }

    /// <summary>
    /// A daily schedule, with the time of day it runs at.
    /// </summary>
    public class DayUnit
    {
        private readonly Schedule _schedule;
        private readonly int _days;

        internal DayUnit(Schedule schedule, int days)
        {
            _schedule = schedule;
            _days = days;
        }

        public void At(int hours, int minutes)
        {
            _schedule.FirstRun = now => Schedule.NextAt(now, hours, minutes, _days);
            _schedule.NextRun = last => last.Date.AddDays(_days).AddHours(hours).AddMinutes(minutes);
        }
    }

    /// <summary>
    /// The exception a job threw.
    /// </summary>
    public class JobExceptionInfo
    {
        /// <summary>
        /// This stub's exception info carries only the exception, unlike FluentScheduler's
        /// JobExceptionInfo, which also gives the Name of the job that threw.
        /// </summary>
        public Exception Exception { get; set; }
    }

    /// <summary>
    /// Starts the schedules of a registry and reports the exceptions their jobs throw.
    /// </summary>
    public static class JobManager
    {
        private static readonly List<Schedule> _schedules = new List<Schedule>();

        public static event Action<JobExceptionInfo> JobException;

        public static void Initialize(Registry registry)
        {
            lock (_schedules)
            {
                foreach (var schedule in registry.Schedules)
                {
                    _schedules.Add(schedule);
                    Arm(schedule, schedule.FirstRun(DateTime.Now));
                }
            }
        }

        /// <summary>
        /// Stops every schedule started so far.
        /// </summary>
        public static void RemoveAllJobs()
        {
            lock (_schedules)
            {
                _schedules.ForEach(schedule => schedule.Timer?.Dispose());
                _schedules.Clear();
            }
        }

        private static void Arm(Schedule schedule, DateTime runAt)
        {
            var dueTime = runAt - DateTime.Now;
            schedule.Timer?.Dispose();
            schedule.Timer = new Timer(_ => Run(schedule, runAt), null, dueTime < TimeSpan.Zero ? TimeSpan.Zero : dueTime, Timeout.InfiniteTimeSpan);
        }

        private static void Run(Schedule schedule, DateTime scheduledAt)
        {
            lock (_schedules)
            {
                if (!_schedules.Contains(schedule))
                {
                    return;
                }

                if (schedule.NextRun != null)
                {
                    var next = schedule.NextRun(scheduledAt);
                    Arm(schedule, next < DateTime.Now ? DateTime.Now : next);
                }
            }

            if (!schedule.TryEnter())
            {
                return;
            }

            Task.Run(() =>
            {
                try
                {
                    schedule.Job.Execute();
                }
                catch (Exception exception)
                {
                    JobException?.Invoke(new JobExceptionInfo { Exception = exception });
                }
                finally
                {
                    schedule.Exit();
                }
            });
        }
    }
}
