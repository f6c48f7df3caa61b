/*
 * Serializable holder for a password-recovery question, its answer and the password.
 */
using System;

namespace BusinessPA.DAL
{
  [Serializable]
  public class PSWRecoveryInfoData
  {
    public string PasswordRecoveryQuestion;
    public string PasswordRecoveryAnswer;
    public string Password;
  }
}
