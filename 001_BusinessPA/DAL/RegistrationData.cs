/*
 * Serializable record of a registration name and its key, kept as raw bytes.
 */
using System;

namespace BusinessPA.DAL
{
  [Serializable]
  public class RegistrationData
  {
    public string Id;
    public string RegistrationName;
    public byte[] RegistrationKey;
  }
}
