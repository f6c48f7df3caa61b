/*
 * Empty business object whose only content is a NeedsAuthorization attribute requiring create
 * permission on the current user's evaluation notes report.
 */
using Csla;
using Csla.Core;
using Csla.Data;
using Csla.Validation;

namespace BusinessPA.BusObjects
{
  [NeedsAuthorization("Relatório de notas do usuário atual em avaliação", EntityTypes.Report, PermissionTypes.Create)]
  public class DummyUserEvalNotesReport : Csla.Core.IBusinessObject
  {
    public DummyUserEvalNotesReport()
    {
    }
  }
}
