// Stand-in for CSLA .NET 3.x's Csla.Security (written from the callers, not from CSLA's source):
// identity and principal bases, login criteria and per-type method authorization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Csla.Core;

namespace Csla.Security
{
  /// <summary>An identity fetched through the data portal; its roles answer IsInRole.</summary>
  [Serializable]
  public abstract class CslaIdentity : ReadOnlyBase<CslaIdentity>, IIdentity
  {
    public string Name { get; protected set; }
    public bool IsAuthenticated { get; protected set; }
    public string AuthenticationType { get; protected set; }
    protected MobileList<string> Roles { get; set; }

    internal bool IsInRole(string role)
    {
      return Roles != null && Roles.Contains(role);
    }
  }

  [Serializable]
  public class BusinessPrincipalBase : IPrincipal
  {
    private readonly IIdentity _identity;

    protected BusinessPrincipalBase(IIdentity identity) { _identity = identity; }

    public IIdentity Identity { get { return _identity; } }

    public bool IsInRole(string role)
    {
      var identity = _identity as CslaIdentity;
      return identity != null && identity.IsInRole(role);
    }
  }

  [Serializable]
  public class UsernameCriteria
  {
    public UsernameCriteria(string username, string password)
    {
      Username = username;
      Password = password;
    }

    public string Username { get; private set; }
    public string Password { get; private set; }
  }

  /// <summary>The roles allowed to run each method, shared by all objects of a type.</summary>
  public class AuthorizationRules
  {
    private static readonly Dictionary<Type, Dictionary<string, string[]>> _executeRoles = new Dictionary<Type, Dictionary<string, string[]>>();
    private readonly Dictionary<string, string[]> _roles;

    internal AuthorizationRules(Type businessObjectType)
    {
      lock (_executeRoles)
        if (!_executeRoles.TryGetValue(businessObjectType, out _roles))
          _executeRoles[businessObjectType] = _roles = new Dictionary<string, string[]>();
    }

    public bool HasExecuteAllowedRoles(string methodName)
    {
      lock (_roles) return _roles.ContainsKey(methodName);
    }

    public void AllowExecute(string methodName, params string[] roles)
    {
      lock (_roles) _roles[methodName] = roles;
    }

    /// <summary>A method with no allowed roles registered is open to all.</summary>
    internal bool CanExecute(string methodName)
    {
      string[] roles;
      lock (_roles) if (!_roles.TryGetValue(methodName, out roles)) return true;
      return roles.Any(ApplicationContext.User.IsInRole);
    }

    /// <summary>No object-level rules can be registered here (the program's AddObjectAuthorizationRules add none): every type may be fetched.</summary>
    public static bool CanGetObject(Type objectType)
    {
      return true;
    }
  }
}
