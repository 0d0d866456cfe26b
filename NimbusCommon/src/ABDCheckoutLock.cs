/*
 * Runs the delegate passed to the constructor only while holding a NamedLock under one fixed name,
 * throwing if it is not acquired; the using block disposes the lock afterwards.
 */
using System;

namespace NimbusCommon
{
    public class ABDCheckoutLock
    {
        private const String LOCK_NAME = "ALIKE_ABD_CHECKOUT_LOCK";
        private NamedLock m_lock=null;

        public delegate void ABDWork();

        public ABDCheckoutLock(ABDWork methodToExecute)
        {
            using (m_lock = new NamedLock(LOCK_NAME,3600000,true))
            {
                if (!(m_lock.isAcquired))
                {
                    throw new Exception("Could not aquire global ABD checkout lock");
                }
                methodToExecute();
            }
        }
    }

}
