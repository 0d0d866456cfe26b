namespace TalriRen.HyperV.Backup
{
  using Computer;

  /// <summary>
  /// Pairs an original disk with its differencing disk so both can be handled together for one
  /// virtual machine's backup.
  /// </summary>
  public class BackupVHDSet
  {
    private VirtualMachine m_vm = null;
    private VHD m_differencingVHD;
    private VHD m_originalVHD;

    /// <summary>
    /// Gets or sets the original VHD.
    /// </summary>
    /// <value>The original VHD.</value>
    public VHD OriginalVHD
    {
        get { return m_originalVHD; }
        set { m_originalVHD = value; }
    }

    /// <summary>
    /// Gets or sets the differencing VHD.
    /// </summary>
    /// <value>The differencing VHD.</value>
    public VHD DifferencingVHD
    {
        get { return m_differencingVHD; }
        set { m_differencingVHD = value; }
    }

    /// <summary>
    /// Gets or sets the VM.
    /// </summary>
    /// <value>The VM that thie VHD set belongs to.</value>
    public VirtualMachine VM
    {
      get { return m_vm; }
      set { m_vm = value; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BackupVHDSet"/> class.
    /// </summary>
    /// <param name="vm">The virtual machine.</param>
    /// <param name="diffDisk">The differencing VHD.</param>
    /// <param name="origDisk">The original VHD.</param>
    public BackupVHDSet(VirtualMachine vm, VHD diffDisk, VHD origDisk)
    {
        this.VM = vm;
        this.DifferencingVHD = diffDisk;
        this.OriginalVHD = origDisk;
    }

  }
}
