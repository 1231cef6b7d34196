/*
 * Starts delegates on new background threads in a single-threaded apartment, optionally passing
 * one argument and a priority, and returns the running thread to the caller.
 */
namespace IXVEVO.SigCheck
{
    using System.Threading;

    public static class PTObject
    {
        // create & start a thread
        public static Thread StartThread(ThreadStart start)
        {
            Thread objThr = new Thread(start);
            objThr.Name = "StartThread(" + (start == null ? "null" : start.ToString()) + ")";
            // As a background thread it does not keep the process alive once all foreground
            // threads have ended.
            objThr.IsBackground = true;
            // The apartment state must be set before Start, because setting it afterwards throws.
            objThr.SetApartmentState(ApartmentState.STA);
            objThr.Start();
            return objThr;
        }

        // create & start a thread passing the ParameterizedThreadStart delegate
        public static Thread StartThread(ParameterizedThreadStart start, object data)
        {
            Thread objThr = new Thread(start);
            objThr.Name = "StartThread(" + (start == null ? "null" : start.ToString()) + ")";
            objThr.IsBackground = true;
            objThr.SetApartmentState(ApartmentState.STA);
            // The data object reaches the delegate as its single parameter.
            objThr.Start(data);
            return objThr;
        }

        // create & start a thread passing the ParameterizedThreadStart delegate
        // and the thread priority
        public static Thread StartThread(ParameterizedThreadStart start, object data, ThreadPriority priority)
        {
            Thread objThr = new Thread(start);
            objThr.Name = "StartThread(" + (start == null ? "null" : start.ToString()) + ")";
            objThr.IsBackground = true;
            objThr.SetApartmentState(ApartmentState.STA);
            // The priority is set before Start, so the thread runs at it from the beginning.
            objThr.Priority = priority;
            objThr.Start(data);
            return objThr;
        }
    }
}
