namespace Obrotro.Monitor.Repository
{
    /// <summary>
    /// MachineRepository class provides db operations for machine.
    /// </summary>
    public partial class MachineRepository : BaseRepository
    {
    }
}
