namespace TALMEBEX.SystemAdminCSProxyService
{
    /// <summary>The system administration clinic service; the EBT services only receive it.</summary>
    public interface ISystemAdminClinicService
    {
    }

    public class SystemAdminClinicService : ISystemAdminClinicService
    {
    }
}
