/*
 * Turns a PortalTask record into a three-part summary (Status, Description, NextStep) for display.
 * GetTaskStatusSummary checks three things in order: a null task, then the Completed flag, then
 * the numeric Step. The Completed branch gets its description from GetCompletedDescription. Steps
 * 3, 4, 600 and 601 each go to their own helper, which reads task flags such as UserCreated,
 * CreateWorkpace, workspaceid, WorkSpaceCreated, EmailSent and ActionDateTime. Every method is
 * static and only reads the task, so nothing is shared between calls.
 */
using Models;

namespace WSM.Helpers
{
    public static class TaskSummaryHelper
    {
        /// <summary>
        /// Because Completed is checked before Step, a completed task always gets the "Completed"
        /// summary and never the in-progress text for its step.
        /// </summary>
        public static TaskStatusSummary GetTaskStatusSummary(PortalTask task)
        {
            if (task == null)
            {
                return new TaskStatusSummary
                {
                    Status = "Unknown",
                    Description = "Unknown task",
                    NextStep = "Investigate task record"
                };
            }

            if (task.Completed)
            {
                return new TaskStatusSummary
                {
                    Status = "Completed",
                    Description = GetCompletedDescription(task),
                    NextStep = "No further action"
                };
            }

            // Only steps 0, 2, 3, 4, 100, 200, 600 and 601 have their own arm; any other value,
            // including 1, hits the default arm. For example, Step 5 with a blank message gives
            // "Unknown task step: 5", while a non-blank message is shown as it is. Step 0 picks
            // its wording from CopyUser and CreateWorkpace.
            return task.Step switch
            {
                0 => new TaskStatusSummary
                {
                    Status = "In progress",
                    Description = task.CopyUser
                        ? "Copying AD user account"
                        : "Creating AD user account",
                    NextStep = task.CreateWorkpace
                        ? "Configure user, then request WorkSpace"
                        : "Configure user, then complete task"
                },

                2 => new TaskStatusSummary
                {
                    Status = "In progress",
                    Description = "AD user created",
                    NextStep = "Apply groups and extended attributes"
                },

                3 => GetStep3Summary(task),

                4 => GetStep4Summary(task),

                100 => new TaskStatusSummary
                {
                    Status = "In progress",
                    Description = "Cleaning up old computer object after rebuild",
                    NextStep = "Check rebuilt WorkSpace computer name, then delete old AD computer object"
                },

                200 => new TaskStatusSummary
                {
                    Status = "In progress",
                    Description = "Rebooting WorkSpace",
                    NextStep = "Confirm reboot completion"
                },

                600 => GetStep600Summary(task),

                601 => GetStep601Summary(task),

                _ => new TaskStatusSummary
                {
                    Status = "Unknown",
                    Description = string.IsNullOrWhiteSpace(task.message)
                        ? $"Unknown task step: {task.Step}"
                        : task.message,
                    NextStep = "Investigate legacy task source"
                }
            };
        }

        /// <summary>
        /// Each of the first three branches needs UserCreated, so any task with UserCreated false
        /// falls through to the final "Configuring user account" summary. Once UserCreated is true,
        /// CreateWorkpace and the presence of workspaceid pick between completing, requesting and
        /// submitted.
        /// </summary>
        private static TaskStatusSummary GetStep3Summary(PortalTask task)
        {
            if (task.UserCreated && !task.CreateWorkpace)
            {
                return new TaskStatusSummary
                {
                    Status = "Completing",
                    Description = "User created; no WorkSpace required",
                    NextStep = "Mark task as completed"
                };
            }

            // A workspaceid that is null, empty or only whitespace counts as "no WorkSpace
            // requested yet".
            if (task.UserCreated
                && task.CreateWorkpace
                && string.IsNullOrWhiteSpace(task.workspaceid))
            {
                return new TaskStatusSummary
                {
                    Status = "In progress",
                    Description = "User created; requesting WorkSpace",
                    NextStep = "Submit AWS WorkSpace creation request"
                };
            }

            if (task.UserCreated
                && task.CreateWorkpace
                && !string.IsNullOrWhiteSpace(task.workspaceid))
            {
                return new TaskStatusSummary
                {
                    Status = "In progress",
                    Description = "WorkSpace request submitted",
                    NextStep = "Move task to WorkSpace readiness check"
                };
            }

            return new TaskStatusSummary
            {
                Status = "In progress",
                Description = "Configuring user account",
                NextStep = "Determine whether WorkSpace creation is required"
            };
        }

        /// <summary>
        /// WorkSpaceCreated is checked before workspaceid, so a created WorkSpace reports Waiting
        /// or Completing (chosen by EmailSent) whatever its id. A non-blank id only matters when
        /// the WorkSpace is not created yet. Without an id, CreateUser chooses between the new-user
        /// and existing-user wording.
        /// </summary>
        private static TaskStatusSummary GetStep4Summary(PortalTask task)
        {
            if (task.WorkSpaceCreated && !task.EmailSent)
            {
                return new TaskStatusSummary
                {
                    Status = "Waiting",
                    Description = "Waiting for WorkSpace to become available",
                    NextStep = "Send WorkSpace created email once available"
                };
            }

            if (task.WorkSpaceCreated && task.EmailSent)
            {
                return new TaskStatusSummary
                {
                    Status = "Completing",
                    Description = "WorkSpace created; email sent",
                    NextStep = "Mark task as completed"
                };
            }

            if (!string.IsNullOrWhiteSpace(task.workspaceid))
            {
                return new TaskStatusSummary
                {
                    Status = "In progress",
                    Description = "WorkSpace request submitted",
                    NextStep = "Wait for WorkSpace to become available"
                };
            }

            return new TaskStatusSummary
            {
                Status = "In progress",
                Description = task.CreateUser
                    ? "Creating WorkSpace for new user"
                    : "Creating WorkSpace for existing user",
                NextStep = "Submit or verify WorkSpace creation request"
            };
        }

        /// <summary>
        /// A task counts as scheduled only when ActionDateTime is set and strictly later than the
        /// local DateTime.Now; if it is missing, equal to now or in the past, the task is reported
        /// as Due. The date is formatted as two-digit day, abbreviated month name and four-digit
        /// year.
        /// </summary>
        private static TaskStatusSummary GetStep600Summary(PortalTask task)
        {
            if (task.ActionDateTime.HasValue
                && task.ActionDateTime.Value > DateTime.Now)
            {
                return new TaskStatusSummary
                {
                    Status = "Scheduled",
                    Description = $"AutoDelete scheduled for {task.ActionDateTime.Value:dd MMM yyyy}",
                    NextStep = "Wait until scheduled termination date"
                };
            }

            return new TaskStatusSummary
            {
                Status = "Due",
                Description = "AutoDelete termination date reached",
                NextStep = "Confirm whether another process handles Step 600 termination"
            };
        }

        /// <summary>
        /// Uses the same future-date test as step 600; once the date has passed, or if it is
        /// missing, the task is reported as actively terminating instead of Due.
        /// </summary>
        private static TaskStatusSummary GetStep601Summary(PortalTask task)
        {
            if (task.ActionDateTime.HasValue
                && task.ActionDateTime.Value > DateTime.Now)
            {
                // The stored message is shown only when it exactly matches the AP group removal
                // text; the comparison is ordinal and case-sensitive. Any other message is
                // replaced by the formatted scheduled date.
                return new TaskStatusSummary
                {
                    Status = "Scheduled",
                    Description =
                        task.message == "Termination Scheduled (AP Group Removal)"
                            ? task.message
                            : $"AutoDelete scheduled for {task.ActionDateTime.Value:dd MMM yyyy}",
                    NextStep = "Wait until scheduled termination date"
                };
            }

            return new TaskStatusSummary
            {
                Status = "In progress",
                Description = "Terminating WorkSpace",
                NextStep = "Check litigation hold, then terminate WorkSpace"
            };
        }

        /// <summary>
        /// The when guard on the first arm applies to all three of 0, 2 and 3. If it fails, or if
        /// step 4 lacks either WorkSpaceCreated or EmailSent, the switch falls through to the
        /// message, or to "Task completed" when the message is blank. Example: a completed step 3
        /// task with CreateWorkpace true and a blank message yields "Task completed".
        /// </summary>
        private static string GetCompletedDescription(PortalTask task)
        {
            return task.Step switch
            {
                0 or 2 or 3 when task.UserCreated && !task.CreateWorkpace
                    => "User account created",

                4 when task.WorkSpaceCreated && task.EmailSent
                    => "WorkSpace created and email sent",

                100
                    => "Old computer object cleanup complete",

                200
                    => "WorkSpace reboot completed",

                600
                    => "AutoDelete task completed",

                601
                    => "WorkSpace terminated",

                _ when !string.IsNullOrWhiteSpace(task.message)
                    => task.message,

                _ => "Task completed"
            };
        }

        /// <summary>
        /// All three properties start as empty strings, so a property that is never assigned reads
        /// as "" rather than null.
        /// </summary>
        public sealed class TaskStatusSummary
        {
            public string Status { get; set; } = "";
            public string Description { get; set; } = "";
            public string NextStep { get; set; } = "";
        }
    }
}
