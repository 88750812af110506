/*
 * Carries one status report from a component: its name, execute status, an optional tag, payload
 * and callback, plus the time the object was created.
 */
using System;
using ObriRix.Contract;

namespace ObriRix.ControlDevices
{
    public class ControlWorkStatus
    {
        public DateTime Time { get; } = DateTime.Now;
        public ControlWorkStatus()
        {

        }
        public ControlWorkStatus(string componentName, ExecuteStatus executeStatus)
        {
            this.ComponentName = componentName;
            this.ExecuteStatus = executeStatus;
        }
        public string ComponentName { get; set; }
        public ExecuteStatus ExecuteStatus { get; set; }
        public string Tag { get; set; }
        public object Data { get; set; }
        public Action<object> CallBackAction { get; set; }
    }

    public class ControlWorkStatus<T> : ControlWorkStatus
    {
        public ControlWorkStatus(string componentName, ExecuteStatus executeStatus, T value) :
            base(componentName, executeStatus)
        {
            this.Data = value;
        }

        /// <summary>
        /// Returns default instead of throwing when Data has been replaced with something that is
        /// not a T, such as null or another type.
        /// </summary>
        public T Value => this.Data is T value ? value : default;
    }
}
