/*
 * Serializable user record carrying login, password and recovery fields, a profile image as bytes,
 * the linked IdUnidadeAdministrativa and a ConcurrencyId counter.
 */
using System;

namespace BusinessPA.DAL
{
  [Serializable]
  public class UserData
  {
    public string Id;
    public string Name;
    public string Email;
    public bool IsAdmin;
    public bool Active;
    public string LoginId;
    public string CustomerCode;
    public string Password;
    public string PasswordRecoveryQuestion;
    public string PasswordRecoveryAnswer;
    public bool MustChangePassword;
    public byte[] ImageBytes;
    public string IdUnidadeAdministrativa;
    public int ConcurrencyId;
  }
}
