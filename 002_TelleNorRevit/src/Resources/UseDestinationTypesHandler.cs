using Autodesk.Revit.DB;

namespace TelleNor.Revit.Resources;

/// <summary>Conserve les types du projet hôte quand un nom est déjà pris.</summary>
public sealed class UseDestinationTypesHandler : IDuplicateTypeNamesHandler
{
    /// <summary>
    /// On a name clash the host project's type is kept, so a copy never replaces a user style.
    /// </summary>
    public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        => DuplicateTypeAction.UseDestinationTypes;

    public static CopyPasteOptions Options()
    {
        var options = new CopyPasteOptions();
        options.SetDuplicateTypeNamesHandler(new UseDestinationTypesHandler());
        return options;
    }
}
