namespace WorkspaceAdminTools.Models.Admin;

/// <summary>
/// Reports de usuarios amigables inspirados en las vistas de "Users report"
/// de GAM7. Cada tipo corresponde a un conjunto de proyección/filtro distinto
/// sobre el mismo endpoint <c>admin.users.list</c>.
/// </summary>
public enum UserReportType
{
    /// <summary>Muestra los campos básicos de identidad y actividad de cada usuario.</summary>
    AllUsers,

    /// <summary>Solo usuarios cuya cuenta está suspendida.</summary>
    SuspendedUsers,

    /// <summary>Estado de verificación en dos pasos y autenticación adaptativa.</summary>
    TwoStepVerification,

    /// <summary>Última fecha de inicio de sesión junto con información básica.</summary>
    LastLogin,

    /// <summary>Correos alias asociados a cada usuario.</summary>
    UserEmailAliases,

    /// <summary>Identificadores internos de Google por usuario.</summary>
    GoogleIds
}
