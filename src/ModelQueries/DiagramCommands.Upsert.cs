/*
 * Handles Diagram.Create by applying each diagramInfo item either as a new diagram (diagramID
 * missing or 0) or as a change to an existing one, then setting name and description and saving.
 * All items share one ResultReport. An exception in one item is logged, recorded against that
 * item's name and id, and does not stop the remaining items. When saving a newly created diagram
 * fails, the diagram is deleted if possible and the failure is reported with id 0.
 */
using System;

namespace ModelQueries
{
    using static ErrorMessages.ErrorCode;

    internal static partial class DiagramCommands
    {
        private static string CreateOrUpdate(in JsonRequest cmd)
        {
            ResultReport errsJoined = new();
            foreach (var item in cmd.GetItems("diagramInfo"))
            {
                try { MakeDiagramChange(item, errsJoined); }
                catch (Exception ex)
                {
                    Logger.WriteError("DiagramCommands.CreateOrUpdate", ex);
                    ErrorMessages.SetError(ex);
                    errsJoined.AddFailureFromLastError(item["name"], item.GetInt("diagramID"));
                }
            }
            return errsJoined.ToJson();
        }

        private static void MakeDiagramChange(in JsonItem item, ResultReport errsJoined)
        {
            int? diagramID = item.GetInt("diagramID");
            string? name = item.GetString("name");

            // A diagramID of 0 is treated like a missing one, so it creates a diagram.
            DiagramInfo? dia = diagramID is 0 or null ?
                CreateNewDiagram(item, diagramID, name, errsJoined) :
                ReviseExistentDiagram(item, diagramID.Value, name, errsJoined);
            // Null means the helper has already recorded the failure.
            if (dia == null) return;

            if (!dia.HasId())
            { errsJoined.AddFailureWithCode(name, InvalidDiagramId, diagramID); return; }

            // A missing name or description keeps the current value.
            dia.Name = name ?? dia.Name;
            dia.Notes = TextNormalizer.NormalizeNewLines(item.GetString("description")) ?? dia.Notes;

            if (dia.SaveChanges())
            {
                errsJoined.AddSuccess(dia.Name, dia.Type, dia.DiagramId); return;
            }
            // TakeError retrieves the message that SaveChanges left behind.
            string donePartButNoValidation = ErrorMessages.TakeError();

            // A new diagram that fails validation is removed. The failure is then reported with id
            // 0 because the diagram no longer exists.
            if ((diagramID == null || diagramID == 0) && dia.DeleteIfCreated())
            { errsJoined.AddFailure(dia.Name, donePartButNoValidation, 0); return; }

            errsJoined.AddFailure(dia.Name, donePartButNoValidation, dia.DiagramId);
        }

        private static DiagramInfo? CreateNewDiagram(in JsonItem item, int? diagramID, string? name, ResultReport errsJoined)
        {
            string typeInput = item.GetString("type") ?? "";
            DiagramInfo dia;
            int? owningElementID = item.GetInt("owningElementID");
            // A nonzero owningElementID takes precedence over owningPackageID. The diagram then
            // takes the element's package and has the element as its parent.
            if (owningElementID is { } owningElementIDBasis and not 0)
            {
                ModelElement owningElement = new(owningElementIDBasis);
                if (!owningElement.IsValid())
                {
                    errsJoined.AddFailureWithCode(name, InvalidElementId, diagramID); return null;
                }
                dia = owningElement.CreateDiagram(typeInput);
                // Unlike the package path, a failed element-owned creation is detected by HasId
                // and reports the last recorded error.
                if (!dia.HasId())
                { errsJoined.AddFailureFromLastError(name, diagramID); return null; }

                dia.PackageId = owningElement.PackageId;
                dia.ParentId = owningElementIDBasis;
                return dia;
            }
            int? owningPackageID = item.GetInt("owningPackageID");
            PackageEntry owningPack = new(owningPackageID);
            if (!owningPack.HasData())
            {
                errsJoined.AddFailureWithCode(name, InvalidPackageId, diagramID); return null;
            }
            // Diagrams cannot be placed directly in the model root package.
            if (owningPack.IsModelPackage())
            {
                errsJoined.AddFailureWithCode(name, RootPackageContentForbidden, diagramID); return null;
            }
            dia = owningPack.CreateDiagram(typeInput);
            // On the package path, a null result from CreateDiagram is reported as
            // UnsupportedType.
            if (dia == null)
            {
                errsJoined.AddFailureWithCode(name, UnsupportedType, diagramID); return null;
            }
            dia.PackageId = owningPack.PackageId;
            dia.ParentId = 0;
            return dia;
        }

        private static DiagramInfo? ReviseExistentDiagram(in JsonItem item, in int diagramID, string? name, ResultReport errsJoined)
        {
            DiagramInfo dia = new DiagramInfo(diagramID);
            if (!dia.HasId())
            { errsJoined.AddFailureWithCode(name, InvalidDiagramId, diagramID); return null; }
            // ZeroToNull makes a package id of 0 mean "keep the current package".
            int? owningPackageID = NullableConverter.ZeroToNull(item.GetInt("owningPackageID"));
            if (owningPackageID != null)
            {
                PackageEntry owningPack = new(owningPackageID);
                if (!owningPack.HasData())
                { errsJoined.AddFailureWithCode(name, InvalidPackageId, diagramID); return null; }
                if (owningPack.IsModelPackage())
                {
                    errsJoined.AddFailureWithCode(name, RootPackageContentForbidden, diagramID); return null;
                }
            }
            int? owningElementID = item.GetInt("owningElementID");
            ModelElement? owningElement = null;
            if (owningElementID is not (null or 0))
            {
                owningElement = new(owningElementID);
                if (!owningElement.IsValid())
                { errsJoined.AddFailureWithCode(name, InvalidElementId, diagramID); return null; }
            }
            // Precedence is explicit package, then the owning element's package, then the current
            // one. With owningPackageID 0 and owningElementID 12, the diagram moves to element
            // 12's package.
            dia.PackageId = owningPackageID ?? owningElement?.PackageId ?? dia.PackageId;
            // A 0 owningElementID skips validation above but is not null, so it sets ParentId to
            // 0.
            dia.ParentId = owningElementID ?? dia.ParentId;
            return dia;
        }
    }
}
