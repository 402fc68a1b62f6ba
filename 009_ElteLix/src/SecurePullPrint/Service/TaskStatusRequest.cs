/*
 * Plain data holder for a task's id, status text and progress value.
 */
using System;

namespace ElteLix.SecurePullPrint.Service
{
    public class TaskStatusRequest
    {
        public TaskStatusRequest()
        {

        }

        public Guid Id { get; set; }
        public string Status { get; set; }
        public int Progress { get; set; }
    }
}
