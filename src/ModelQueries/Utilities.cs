/*
 * Maps stored or requested connector direction and visibility values to fixed display labels, and
 * serves the Package commands. The direction and visibility mappers accept numeric codes,
 * enum-style names and text forms, and fall back to Unspecified or Public for anything they do not
 * recognize. PackageCommands.Execute routes each command: Get and Create handle their own id
 * lists, while Clone, CreateBaseline and ApplyBaseline first load the package from packageID.
 * Create walks the packageInfo items through a shared ResultReport, creating a package under its
 * owner when no id is given and then saving its fields and tagged values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ModelQueries
{
    internal class DirectionMapper
    {
        /// <summary>
        /// Numeric codes 0 to 3, enum names and lower-case keywords all map onto the four display
        /// labels; anything else, including the display labels themselves, gives Unspecified.
        /// reverse swaps only the two one-way results: ToDirectionLabel("1", true) returns
        /// "Destination -&gt; Source", while "3" stays "Bi-Directional".
        /// </summary>
        public static string? ToDirectionLabel(string? direction, bool reverse)
        {
            if (direction == null)
            {
                return null;
            }
            string text = "Source -> Destination";
            string text2 = "Destination -> Source";
            if (reverse)
            {
                string text3 = text2;
                text2 = text;
                text = text3;
            }
            // A numeric string is treated as a code before any name is tried, so codes outside 0
            // to 3 give Unspecified.
            if (int.TryParse(direction, out var number))
            {
                return number switch
                {
                    0 => "Unspecified",
                    1 => text,
                    2 => text2,
                    3 => "Bi-Directional",
                    _ => "Unspecified",
                };
            }
            return direction switch
            {
                "Unspecified" => "Unspecified",
                "FromSourceToTarget" => text,
                "FromTargetToSource" => text2,
                "BothDirection" => "Bi-Directional",
                "unspecified" => "Unspecified",
                "from source to target" => text,
                "from target to source" => text2,
                "both direction" => "Bi-Directional",
                _ => "Unspecified",
            };
        }

        /// <summary>
        /// The inverse of ToDirectionLabel: labels, keywords, enum names or codes become lower-case keywords,
        /// and reverse swaps the one-way results.
        /// </summary>
        public static string? ToDirectionKeyword(string? direction, bool reverse)
        {
            if (direction == null)
            {
                return null;
            }
            string text = "from source to target";
            string text2 = "from target to source";
            if (reverse)
            {
                string text3 = text2;
                text2 = text;
                text = text3;
            }
            if (int.TryParse(direction, out var number))
            {
                return number switch
                {
                    0 => "unspecified",
                    1 => text,
                    2 => text2,
                    3 => "both direction",
                    _ => "unspecified",
                };
            }
            // Matching is exact apart from the listed forms, so "Both Direction" falls through to
            // unspecified.
            return direction switch
            {
                "Unspecified" => "unspecified",
                "Bi-Directional" => "both direction",
                "Source -> Destination" => text,
                "Destination -> Source" => text2,
                "FromSourceToTarget" => text,
                "FromTargetToSource" => text2,
                "BothDirection" => "both direction",
                "from source to target" => text,
                "from target to source" => text2,
                "both direction" => "both direction",
                _ => "unspecified",
            };
        }

        /// <summary>
        /// Takes only the exact lower-case keywords produced by ToDirectionKeyword, so a label such
        /// as "Source -&gt; Destination" gives Unspecified. The one-way keywords map to opposite
        /// navigability here and in GetEndNavigabilityReversed; both direction is Navigable in
        /// both, and null stays null.
        /// </summary>
        public static string? GetEndNavigability(string? direction)
        {
            return direction switch
            {
                "unspecified" => "Unspecified",
                "from source to target" => "Non-Navigable",
                "from target to source" => "Navigable",
                "both direction" => "Navigable",
                null => null,
                _ => "Unspecified",
            };
        }

        public static string? GetEndNavigabilityReversed(string? direction)
        {
            return direction switch
            {
                "unspecified" => "Unspecified",
                "from source to target" => "Navigable",
                "from target to source" => "Non-Navigable",
                "both direction" => "Navigable",
                null => null,
                _ => "Unspecified",
            };
        }
    }

    internal class VisibilityMapper
    {
        /// <summary>
        /// Codes 0 to 3 map to Public, Protected, Private and Package, and those four names pass
        /// through unchanged; any other code or text, including a lower-case name, gives Public,
        /// while null stays null.
        /// </summary>
        public static string? ToVisibilityName(string? visibility)
        {
            if (visibility == null)
            {
                return null;
            }
            if (int.TryParse(visibility, out var number))
            {
                return number switch
                {
                    0 => "Public",
                    1 => "Protected",
                    2 => "Private",
                    3 => "Package",
                    _ => "Public",
                };
            }
            return visibility switch
            {
                "Public" => visibility,
                "Protected" => visibility,
                "Private" => visibility,
                "Package" => visibility,
                _ => "Public",
            };
        }
    }

    internal static class PackageCommands
    {
        public static string Execute(JsonRequest request)
        {
            string text = request.GetCommand();
            try
            {
                switch (text)
                {
                    case "Package.Get":
                        return GetPackages(request);
                    case "Package.Create":
                        return CreateOrUpdate(request);
                    // These three commands share the package lookup below and fail with
                    // InvalidPackageId before any action.
                    case "Package.Clone":
                    case "Package.CreateBaseline":
                    case "Package.ApplyBaseline":
                        break;
                    default:
                        return ErrorMessages.FormatError(ErrorMessages.ErrorCode.ToolNotImplemented);
                }
                PackageEntry package = new PackageEntry(request.GetInt("packageID"));
                if (!package.HasData())
                {
                    return ErrorMessages.FormatError(ErrorMessages.ErrorCode.InvalidPackageId);
                }
                // The switch above lets only the three lookup commands reach this point, so the
                // default arm serves ApplyBaseline alone.
                return text switch
                {
                    "Package.Clone" => Clone(package),
                    "Package.CreateBaseline" => CreateBaseline(package),
                    _ => ApplyBaseline(package, request.GetString("baselineID")),
                };
            }
            catch (Exception ex)
            {
                return CommandUtil.PrintError("PackageCommands.Execute", text, ex);
            }
        }

        private static string GetPackages(JsonRequest request)
        {
            // The lambdas passed to GetEach build a PackageEntry from an id, test it with HasData,
            // and fill one package's JSON with its properties, owned diagrams, elements, child
            // packages and tagged values; InvalidPackageId is the code given for failed checks.
            return CommandUtil.GetEach(request, "packageIDs", "packages", (int? id) => new PackageEntry(id), (PackageEntry package) => package.HasData(), ErrorMessages.ErrorCode.InvalidPackageId, delegate (PackageEntry package, JsonObject result)
            {
                result.SetValue("properties", package);
                result.SetValue("owned diagrams", package.GetDiagramGuids());
                result.SetValue("owned elements", package.GetElementFilter());
                result.SetValue("owned packages", package.GetChildPackageFilter());
                result.SetValue("tagged values", package.GetTaggedValues());
            });
        }

        private static string Clone(PackageEntry package)
        {
            PackageEntry clone = package.ClonePackage();
            if (clone == null)
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.CreateFailed);
            }
            JsonObject result = new JsonObject();
            result.SetValue("cloned package", clone);
            return result.ToString();
        }

        private static string CreateBaseline(PackageEntry package)
        {
            // The current local time as text becomes the baseline version, and the same string is
            // later used as the key to find the new baseline in the list.
            string newVersion = $"{DateTime.Now}";
            string text = package.GetGuid();
            EA.Project projectInterface = EaReader.ActiveRepository.GetProjectInterface();
            try
            {
                // A false return copies the project interface's last error into ErrorMessages
                // before CreateFailed is formatted; an exception instead appends its message to
                // the formatted error.
                if (!projectInterface.CreateBaselineEx(text, newVersion, "Generated by the RENRORIX add-in", 0))
                {
                    ErrorMessages.SetError(projectInterface.GetLastError());
                    return ErrorMessages.FormatError(ErrorMessages.ErrorCode.CreateFailed);
                }
            }
            catch (Exception ex)
            {
                Logger.WriteError("PackageCommands.CreateBaseline", ex);
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.CreateFailed) + ex.Message;
            }
            try
            {
                // The baseline guid is read from the XML list of the package's baselines by
                // matching the version attribute; when no element matches, the reply holds the
                // fixed text "failed to create a baseline" in place of a guid.
                XDocument xDocument = XDocument.Parse(projectInterface.GetBaselines(text, ""));
                XElement? xElement = xDocument.Descendants("Baseline").FirstOrDefault((XElement e) => (string?)e.Attribute("version") == newVersion);
                JsonObject result = new JsonObject();
                result.SetValue("created baselineID", (string?)xElement?.Attribute("guid") ?? "failed to create a baseline");
                return result.ToString();
            }
            catch (Exception ex2)
            {
                Logger.WriteError("PackageCommands.CreateBaseline_2", ex2);
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.CreateFailed) + ex2.Message;
            }
        }

        private static string ApplyBaseline(PackageEntry package, string? baselineId)
        {
            if (baselineId == null)
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.RequiredDataMissing);
            }
            string text = package.GetGuid();
            // The merge description is a single RestoreAll item with every change kind flagged
            // true.
            string text2 = "<Merge><MergeItem guid='RestoreAll' changed='true' baselineOnly='true' modelOnly='true' moved='true' fullrestore='true'/></Merge>";
            // Surrounding double quotes are stripped from the baseline id; a compare log reporting
            // no differences is answered with BaselineInvalid, and any other log counts as
            // applied.
            if (EaReader.ActiveRepository.GetProjectInterface().DoBaselineMerge(text, baselineId.Trim('"'), text2, "").Contains("<EA.CompareLog status=\"No Differences Detected\" comparedOn=\"\"/>"))
            {
                return ErrorMessages.FormatError(ErrorMessages.ErrorCode.BaselineInvalid);
            }
            return "Baseline " + baselineId + " is applied.";
        }

        private static string CreateOrUpdate(JsonRequest request)
        {
            ResultReport report = new ResultReport();
            // Each packageInfo item runs in its own try block, so one failure is logged and
            // reported while the rest continue.
            foreach (JsonItem item in request.GetItems("packageInfo"))
            {
                try
                {
                    CreateOrUpdatePackage(item, report);
                }
                catch (Exception ex)
                {
                    Logger.WriteError("PackageCommands.CreateOrUpdate", ex);
                    ErrorMessages.SetError(ex);
                    report.AddFailureFromLastError(item["name"], item.GetInt("packageID"));
                }
            }
            return report.ToJson();
        }

        private static void CreateOrUpdatePackage(JsonItem item, ResultReport report)
        {
            int packageId = item.GetInt("packageID").GetValueOrDefault();
            string? name = item.GetString("name");
            bool isNew = packageId == 0;
            // packageID missing or 0 creates a new package under owningPackageID, and any other id
            // must load an existing package; both paths report their own failure and return null.
            PackageEntry? package = isNew ? CreateNewPackage(item, name, report) : LoadExistingPackage(packageId, report);
            if (package == null)
            {
                return;
            }
            // Name, normalized description, owner and stereotypes are saved in one call; a failed
            // save of a new package is reported with id 0.
            if (!package.SaveChanges(name, TextNormalizer.NormalizeNewLines(item.GetString("description")), item.GetInt("owningPackageID"), item.GetString("stereotypes")))
            {
                report.AddFailureFromLastError(package.Name, isNew ? 0 : package.PackageId);
                return;
            }
            report.AddSuccess(package.Name, null, package.PackageId);
            // Tagged values are processed only after a successful save, using this package's
            // HasTaggedValue.
            CommandUtil.ProcessTaggedValues(item, package.HasTaggedValue, report, package.Name, package.PackageId);
        }

        private static PackageEntry? CreateNewPackage(JsonItem item, string? name, ResultReport report)
        {
            int owningPackageId = item.GetInt("owningPackageID").GetValueOrDefault();
            // A new package needs an existing owner; a zero or unknown owner gives InvalidPackageId.
            if (owningPackageId == 0)
            {
                report.AddFailureWithCode(name, ErrorMessages.ErrorCode.InvalidPackageId, 0);
                return null;
            }
            PackageEntry owner = new PackageEntry(owningPackageId);
            if (!owner.HasData())
            {
                report.AddFailureWithCode(name, ErrorMessages.ErrorCode.InvalidPackageId, 0);
                return null;
            }
            PackageEntry? package = owner.CreatePackage();
            if (package == null)
            {
                report.AddFailureFromLastError(name, 0);
                return null;
            }
            return package;
        }

        private static PackageEntry? LoadExistingPackage(int packageId, ResultReport report)
        {
            PackageEntry package = new PackageEntry(packageId);
            if (!package.HasData())
            {
                report.AddFailureWithCode(package.Name, ErrorMessages.ErrorCode.InvalidPackageId, package.PackageId);
                return null;
            }
            return package;
        }
    }
}
