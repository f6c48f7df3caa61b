/*
 * Serializable settings holder whose two properties are internal, so only this assembly reads or
 * sets them.
 */
using System;

namespace BusinessPA.DAL
{
  [Serializable]
  public class SettingsData
  {
    internal string EmailRegModel { get; set; }
    internal bool DontShowTrainningVideoTip { get; set; }
  }
}
