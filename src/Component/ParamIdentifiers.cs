/*
 * Maps the key strings passed to the AddParam overloads onto a name, a short nickname and a
 * description. Most descriptions come from the Strings resources, and a few are inline text.
 * Register in PancakeComponent copies the three values onto each new parameter, so every component
 * that uses the same key gets the same labels.
 */
namespace Pancake.Component
{
    /// <summary>
    /// Name, nickname and description of the parameters that components add by key. An unknown key
    /// names the parameter after itself.
    /// </summary>
    internal static class ParamIdentifiers
    {
        /// <summary>
        /// Several keys share a name and nickname but differ in description. For example, docname
        /// and layername both give Name and N, and options and option8 both give Options and Opt.
        /// An unknown key such as width returns width, width and an empty description.
        /// </summary>
        public static (string Name, string NickName, string Description) Describe(string key)
        {
            // Matching is exact and case-sensitive, so ExportSettings must be written with its
            // capitals, while every other key is lower case.
            var (name, nickname, description) = key switch
            {
                "geometry" => ("Geometry", "G", Strings.TheGeometryYouWantToExport),
                "objattr_new" => ("Attributes", "A", Strings.ObjectAttributesDesc),
                "filelocation" => ("File Location", "F", Strings.WhereToStoreTheFileFilenameAndExtensionShouldBeIncluded),
                "overwrite" => ("Overwrite", "O", Strings.DefaultFalseControlIfPancakeShouldOverwriteTheDestinationFile),
                "ExportSettings" => ("Export Settings", "S", "Settings of the export (optional)."),
                "export" => ("Export", "E", Strings.SetToTrueToConductTheExportUseTrueOnlyButton),
                "ok" => ("OK", "OK", Strings.ReturnsIfTheActionIsSuccessful),
                "log" => ("Log", "L", Strings.LogIfAvailable),
                "options" => ("Options", "Opt", Strings.OptionsOfExportYouCanFeedItWithOtherComponentsOrManualData),
                "pre-options" => ("Pre-options", "PreOpt", Strings.GeneralOptionsOfExportConnectRhinoFileOptionsToThisInputIfNeeded),
                "exportcommand" => ("Command", "Cmd", Strings.TheFinalCommandExecuted),
                "version4" => ("Version", "V", Strings.TheVersionOfRhinoFileYouWantToExport),
                "option8" => ("Options", "Opt", Strings.OptionsOfImport),
                "refresh" => ("Refresh", "R", "Any change on this input gathers the information again."),
                "docenv" => ("Document Environment", "Env", "Information about the current document, packed as text."),
                "docname" => ("Name", "N", Strings.NameOfTheCurrentRhinoFileMayBeEmpty),
                "docpath" => ("Path", "P", Strings.PathOfTheCurrentRhinoFileMayBeEmpty),
                "layername" => ("Name", "N", Strings.NameOfTheCurrentLayer),
                "layerfullpath" => ("Full Path", "P", Strings.FullpathOfTheCurrentLayer),
                "condition" => ("Condition", "C", Strings.SetToTrueToAbortTheCurrentDefinition),
                "passthrough" => ("Data", "D", Strings.DataToPassThroughOptional),
                "file" => ("File", "F", Strings.FileToBeImported),
                "encoding" => ("Encoding", "E", Strings.EncodingThatTheFileShouldBeTreatedAs),
                "objattr" => ("Attributes", "A", Strings.ObjectAttributesDesc),
                "layer" => ("Layer", "L", Strings.LayerToPutTheGeometriesByDefaultThisInputWillOverrideObjAttr),
                "content" => ("Content", "C", Strings.TheTextYouWantToExport),
                "lines" => ("Lines", "L", Strings.ImportedText),
                "assoc" => ("Assoc", "A", Strings.ABindedGroupOfNamesAndValues),
                "depth" => ("Depth", "D", Strings.HowDeepTheDataIsUnwrappedByDefault0ZeroMeansAssocIs),
                "keys" => ("Keys", "K", "Names of the entries."),
                "values" => ("Values", "V", "Values of the entries."),
                "layerfilter" => ("Layer Filter", "L", Strings.OnlyGeometriesOnTheDesignatedLayersWillBeImported),
                "import" => ("Import", "I", Strings.SetTrueToConductTheImport),
                "importedgeometry" => ("Geometry", "G", Strings.ImportedGeometry),
                "importedguid" => ("Guid", "ID", Strings.GUIDsOfImportedGeometry),
                "importedlayer" => ("Layer", "L", "Layers of the imported geometry."),
                "importedattr" => ("Attributes", "A", Strings.BasicAttributesOfTheImportedGeometry),
                _ => (key, key, string.Empty),
            };
            // A null description from the table becomes an empty string, so the caller never
            // receives null for it.
            return (name, nickname, description ?? string.Empty);
        }
    }
}
