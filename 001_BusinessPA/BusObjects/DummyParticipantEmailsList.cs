/*
 * Empty business object whose only content is a NeedsAuthorization attribute requiring create
 * permission on the participant e-mail list report.
 */
using Csla;
using Csla.Core;
using Csla.Data;
using Csla.Validation;

namespace BusinessPA.BusObjects
{
  [NeedsAuthorization("Lista de e-mails de participantes em avaliação", EntityTypes.Report, PermissionTypes.Create)]
  public class DummyParticipantEmailsList : Csla.Core.IBusinessObject
  {
    public DummyParticipantEmailsList()
    {
    }
  }
}
