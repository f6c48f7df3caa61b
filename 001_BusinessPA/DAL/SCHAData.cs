/*
 * Serializable schema record exposed through ISchemaData. Plain settable properties carry the
 * stored columns, while Name, SchemaType and EvaluationFactors present them in the interface's
 * shape. EvaluationFactors wraps the AVFs array in a read-only collection that is built on first
 * read and cached in a field excluded from both binary and XML serialization. After binary
 * deserialization, the creation and last-edit dates are converted to local time.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

using CLInterfaces.EvaluationObjectModel;

namespace BusinessPA.DAL
{
  [Serializable]
  public class SCHAData:ISchemaData
  {
    /// <summary>
    /// Not serialized, so each copy rebuilds the wrapper from AVFs on first access.
    /// </summary>
    [NonSerialized]
    [XmlIgnore]
    private ReadOnlyCollection<IEvaluationFactor> m_EvaluationFactors;

    public string Id { get; set; }

    public string SCHAName { get; set; }
    public string Name {
      get {
        return SCHAName;
      }
    }
    public int Version { get; set; }
    public int Subversion { get; set; }
    /// <summary>
    /// Numeric representation of the schame type (<see cref="BusinessPA.BusObjects.SchemaType"/>)
    /// </summary>
    public int SCHAType { get; set; }
    /// <summary>
    /// Read-only alias of SCHAType; changes go through SCHAType.
    /// </summary>
    public int SchemaType {
      get {
        return SCHAType;
      }
    }
    public string Description { get; set; }
    public string CreatorId { get; set; }
    public string Creator { get; set; }
    public string CreatorCode { get; set; }
    public string CreatorEntityName { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? LastEditionDate { get; set; }
    public string LastEditor { get; set; }
    public string LastEditorCode { get; set; }
    public string Password { get; set; }
    public string PasswordQuestion { get; set; }
    public string PasswordAnswer { get; set; }
    public bool RegistrationRequired { get; set; }
    public int EvaluationsLimit { get; set; }
    public int ParticipationsPerEvaluation { get; set; }
    public byte[] RegistrationData { get; set; }
    public byte[] CreatorDocumentation { get; set; }
    public int MainEvaluatorsLimit { get; set; }
    public int SCHADocId { get; set; }
    public bool HideFraseNotesValues { get; set; }
    public string ImageLink { get; set; }
    public string ImageLinkTo { get; set; }
    
    public AVFData[] AVFs { get; set; }

    [XmlIgnore]
    public ReadOnlyCollection<IEvaluationFactor> EvaluationFactors {
      get {
        // Built once, the wrapper keeps the array AVFs held at that moment, so assigning a new
        // AVFs array later does not change what is returned. AVFs must be set before the first
        // read, because Array.AsReadOnly rejects null.
        if(m_EvaluationFactors == null) {
          m_EvaluationFactors = Array.AsReadOnly<IEvaluationFactor>(AVFs);
        }
        return m_EvaluationFactors;
      }
    }

    public DISCAVFData[] DISCAVFs { get; set; }
    public DISCAVFEXData[] DISCAVFEXs { get; set; }
    public int ConcurrencyId { get; set; }

    /// <summary>
    /// ToLocalTime treats Utc and Unspecified values as UTC and leaves Local values unchanged, so
    /// dates stored in UTC come back in the machine's time zone.
    /// </summary>
    [OnDeserialized()]
    private void OnDesserialized(StreamingContext context) {
      if(CreationDate != null)
        CreationDate = ((DateTime)CreationDate).ToLocalTime();
      if(LastEditionDate != null)
        LastEditionDate = ((DateTime)LastEditionDate).ToLocalTime();
    }
  }
}
