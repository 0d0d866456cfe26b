/*
 * Pairs a Volume with an exposed-name string; both are set by the constructor and can be replaced
 * later through their setters.
 */
using TalriRen.HyperV.Computer;

namespace TalriRen.HyperV.VSS
{
    public class VolumeToExpose
    {
        private Volume m_volume;
        private string m_exposedName;
        public string ExposedName { get { return m_exposedName; } set { m_exposedName = value; } }
        public Volume Volume { get { return m_volume; } set { m_volume = value; } }

        public VolumeToExpose(Volume volume, string exposedName)
        {
            Volume = volume;
            ExposedName = exposedName;
        }
    }
}
