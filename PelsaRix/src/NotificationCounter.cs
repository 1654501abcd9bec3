/*
 * Counts overdue or due maintenance tasks across the organizations that have notifications on, and
 * builds the alert text for them. NotificationOrganizations picks those organizations, and each
 * one's maintenance task repository is reached through OrganizationHandlesRepository. Their counts
 * are awaited together with Task.WhenAll, then summed into a NotificationInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelsaRix
{
    /// <summary>
    /// Holds the total task count and the number of organizations that contributed at least one
    /// task.
    /// </summary>
    public class NotificationInfo
    {
        public int TaskCount;
        public int OrgCount;
    }
    
    public class NotificationBase
    {
        protected OrganizationHandlesRepository OrganizationHandlesRepository { get; }
        protected OrganizationRepository OrganizationRepository { get; }
        protected ICrashReporter CrashReporter { get; }
        
        public NotificationBase(OrganizationHandlesRepository orgHandles, ICrashReporter crashReporter, OrganizationRepository orgRepo)
        {
            OrganizationHandlesRepository = orgHandles;
            OrganizationRepository = orgRepo;
            CrashReporter = crashReporter;
        }

        /// <summary>
        /// Builds the alert text. For example, (Overdue, 1, 1) gives "1 overdue task", and
        /// (DueToday, 5, 3) gives "5 tasks due today for 3 organizations". The organization clause
        /// only appears when orgCount is above one, and any other DueType throws.
        /// </summary>
        public string BuildAlertString(DueType dueType, int taskCount, int orgCount)
        {
            var task = "tasks";
            if (taskCount == 1)
                task = "task";

            string type;
            switch (dueType)
            {
                case DueType.Overdue:
                    type = $"overdue {task}";
                    break;
                case DueType.DueToday:
                    type = $"{task} due today";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            var alert = $"{taskCount} {type}";

            if (orgCount > 1)
                alert += $" for {orgCount} organizations";
            return alert;
        }

        /// <summary>
        /// Uses local time, and Tomorrow is the current time plus one day.
        /// </summary>
        public DateTime GetDate(RefDate refDate)
        {
            switch (refDate)
            {
                case RefDate.Today:
                    return DateTime.Now;
                case RefDate.Tomorrow:
                    return DateTime.Now.AddDays(1);
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only organizations whose Notify equals true are kept.
        /// </summary>
        async Task<IEnumerable<Organization>> NotificationOrganizations()
        {
            // You are able to turn off notifications of organizations.
            return (await OrganizationRepository.FindAll())
                .Where(o =>
                {
                    return o.Notify == true;
                });
        }

        public async Task<NotificationInfo> OverdueTaskCount(RefDate refDate)
        {
            // Zero counts are dropped before summing, so OrgCount counts only organizations with
            // at least one overdue task. With no such organizations, both fields are zero.
            var taskCounts = (await Task.WhenAll(
                    (await NotificationOrganizations())
                    .Select(org => {
                        return ((OrgModelRepositories)this.OrganizationHandlesRepository.FindById(org.Id).ModelRepositories).MaintenanceTaskRepository.GetOverdueTaskCount(GetDate(refDate));
                    })))
                .Where((t)=>t!=0);

            return new NotificationInfo()
            {
                TaskCount = taskCounts.Sum(),
                OrgCount = taskCounts.Count()
            };
        }

        public async Task<NotificationInfo> DueTaskCount(RefDate refDate)
        {
            // Same as OverdueTaskCount, but it asks each repository for due tasks instead.
            var taskCounts = (await Task.WhenAll(
                    (await NotificationOrganizations())
                    .Select(org => {
                        return ((OrgModelRepositories)this.OrganizationHandlesRepository.FindById(org.Id).ModelRepositories).MaintenanceTaskRepository.GetDueTaskCount(GetDate(refDate));
                    })))
                .Where((t)=>t!=0);

            return new NotificationInfo()
            {
                TaskCount = taskCounts.Sum(),
                OrgCount = taskCounts.Count()
            };
        }
    }
}
