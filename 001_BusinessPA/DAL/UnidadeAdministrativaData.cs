/*
 * Serializable tree node whose IdPai refers to its parent, with root and has-children flags and a
 * concurrency counter.
 */
using System;

namespace BusinessPA.DAL
{
  [Serializable]
  public class UnidadeAdministrativaData
  {
    public string Id;
    public string IdPai;
    public string Nome;
    public bool IsRoot;
    public bool HasChildren;
    public int ConcurrencyId;
  }
}
