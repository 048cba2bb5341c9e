/*
 * Event argument classes carrying one to six values. The two- to six-value forms derive from one
 * another, so a handler typed for EventArgs<T1, T2> accepts any longer form with the same leading
 * types. The file also declares a permission level enum and a contract that reports whether
 * something can execute.
 */
namespace TALMEBEX.Infrastructure.Interface
{
    /// <summary>Event data that subscribers may change; the publisher reads it back.</summary>
    public class EventArgs<T> : System.EventArgs
    {
        public EventArgs(T data) { Data = data; }
        public T Data { get; set; }
    }

    public class EventArgs<T1, T2> : System.EventArgs
    {
        public EventArgs(T1 first, T2 second) { First = first; Second = second; }
        public T1 First { get; set; }
        public T2 Second { get; set; }
    }

    public class EventArgs<T1, T2, T3> : EventArgs<T1, T2>
    {
        public EventArgs(T1 first, T2 second, T3 third) : base(first, second) { Third = third; }
        public T3 Third { get; set; }
    }

    public class EventArgs<T1, T2, T3, T4> : EventArgs<T1, T2, T3>
    {
        public EventArgs(T1 first, T2 second, T3 third, T4 fourth) : base(first, second, third) { Fourth = fourth; }
        public T4 Fourth { get; set; }
    }

    public class EventArgs<T1, T2, T3, T4, T5> : EventArgs<T1, T2, T3, T4>
    {
        public EventArgs(T1 first, T2 second, T3 third, T4 fourth, T5 fifth) : base(first, second, third, fourth) { Fifth = fifth; }
        public T5 Fifth { get; set; }
    }

    public class EventArgs<T1, T2, T3, T4, T5, T6> : EventArgs<T1, T2, T3, T4, T5>
    {
        public EventArgs(T1 first, T2 second, T3 third, T4 fourth, T5 fifth, T6 sixth) : base(first, second, third, fourth, fifth) { Sixth = sixth; }
        public T6 Sixth { get; set; }
    }

    /// <summary>Permission level a user holds on a unit.</summary>
    public enum Level
    {
        None,
        /// <summary>
        /// An alias: NOACCESS and None share the value 0, so comparisons can't tell them apart and
        /// ToString may show either name.
        /// </summary>
        NOACCESS = None,
        /// <summary>
        /// View, Update and Execute take 1, 2 and 3, so numeric comparisons rank them in that
        /// order.
        /// </summary>
        View,
        Update,
        Execute
    }

    public interface IUnitAccess
    {
        bool CanExecute { get; }
    }
}
