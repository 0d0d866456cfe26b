/*
 * Pairs a GfsMask, starting as gfsEmptyMask, with schedId, starting at zero.
 */
namespace NimbusCommon
{
	public class RetainedPair {
		public GfsMask mask = GfsMask.gfsEmptyMask;
        public int schedId = 0;
		public RetainedPair() {}
    }
}
