namespace TALMEBEX.Infrastructure.Interface.Constants
{
    /// <summary>Bases of the modules' constant classes.</summary>
    public class CommandNames { }

    public class EventTopicNames { }

    public class UIExtensionSiteNames { }

    public class WorkspaceNames { }
}
