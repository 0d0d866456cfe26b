/*
 * Runs a function on a thread-pool thread as soon as it is constructed; Value blocks until that
 * run ends.
 */
using System;
using System.Threading;

namespace NimbusCommon
{
    class Future<T>
    {
        public delegate T1 Func<T1>();

        T m_Value;
        Exception m_exception;
        ManualResetEvent m_event;

        public Future(Func<T> initFunc)
        {
            m_event = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object _)
            {
                try
                {
                    m_Value = initFunc();
                }
                catch (Exception e)
                {
                    m_exception = e;
                }
                // Set on both the success and the exception paths, so a thrown exception cannot
                // leave Value waiting forever.
                m_event.Set();
            }));
        }

        public T Value
        {
            get
            {
                m_event.WaitOne();
                return m_Value;
            }
        }
    }
}
