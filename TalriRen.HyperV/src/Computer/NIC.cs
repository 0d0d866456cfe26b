/*
 * Abstract base for virtual network adapters: it holds the owning virtual machine for subclasses
 * and requires them to supply ID, name and MAC address.
 */
using TalriRen.HyperV.WMI;

namespace TalriRen.HyperV.Computer
{
    public abstract class NIC
    {
        private VirtualMachine m_vm = null;
        protected VirtualMachine VM { get { return m_vm; } set { m_vm = value; } }
        public abstract string ID { get;}
        public abstract string Name { get;}
        public abstract string MAC_Address { get;}

        public NIC(VirtualMachine vm)
        {
            VM = vm;
        }
    }
}
