// Stand-in for CSLA .NET 3.x's Csla.Validation (written from the callers, not from CSLA's source):
// rule delegates with their arguments, per-object rule lists, priorities, dependent properties.
using System;
using System.Collections.Generic;
using System.Linq;
using Csla.Core;

namespace Csla.Validation
{
  /// <summary>A rule: returns false (and sets e.Description) when broken.</summary>
  public delegate bool RuleHandler(object target, RuleArgs e);

  public enum RuleSeverity { Error }

  public class RuleArgs
  {
    internal readonly IPropertyInfo Property;
    internal readonly bool StopProcessing;

    public RuleArgs(IPropertyInfo propertyInfo) : this(propertyInfo, RuleSeverity.Error, false) { }

    /// <summary>stopProcessing: when this rule is broken, the property's later rules are not run.</summary>
    public RuleArgs(IPropertyInfo propertyInfo, RuleSeverity severity, bool stopProcessing)
    {
      Property = propertyInfo;
      StopProcessing = stopProcessing;
    }

    /// <summary>The broken rule's message.</summary>
    public string Description { get; set; }
  }

  /// <summary>RuleArgs carrying named values for the rule (such as "MaxLength").</summary>
  public class DecoratedRuleArgs : RuleArgs
  {
    internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

    public DecoratedRuleArgs(IPropertyInfo propertyInfo) : base(propertyInfo) { }

    public void Add(string key, object value)
    {
      Values[key] = value;
    }
  }

  /// <summary>The rules of one object and the ones broken now.</summary>
  [Serializable]
  public class ValidationRules
  {
    private sealed class Rule
    {
      internal RuleHandler Handler;
      internal RuleArgs Args;
      internal int Priority;
      internal int Index;
    }

    [NonSerialized] internal object Target;
    [NonSerialized] private List<Rule> _rules = new List<Rule>();
    [NonSerialized] private List<KeyValuePair<string, string>> _dependents = new List<KeyValuePair<string, string>>();
    // message of each rule (by its index) that is broken now, null for one that holds
    private List<string> _broken = new List<string>();

    internal ValidationRules() { }

    internal bool IsValid { get { return _broken.All(b => b == null); } }

    internal IEnumerable<string> BrokenDescriptions() { return _broken.Where(b => b != null); }

    public void AddRule(RuleHandler handler, RuleArgs args) { AddRule(handler, args, 0); }

    /// <summary>Rules of a property run by ascending priority; once one is broken, rules of a priority above 0 are skipped.</summary>
    public void AddRule(RuleHandler handler, RuleArgs args, int priority)
    {
      if (_rules == null) _rules = new List<Rule>();
      _rules.Add(new Rule { Handler = handler, Args = args, Priority = priority, Index = _rules.Count });
    }

    public void AddRule(RuleHandler handler, IPropertyInfo property) { AddRule(handler, new RuleArgs(property), 0); }

    public void AddRule(RuleHandler handler, IPropertyInfo property, int priority) { AddRule(handler, new RuleArgs(property), priority); }

    /// <summary>When property's rules are checked, dependent's rules are checked too.</summary>
    public void AddDependentProperty(IPropertyInfo property, IPropertyInfo dependent)
    {
      if (_dependents == null) _dependents = new List<KeyValuePair<string, string>>();
      _dependents.Add(new KeyValuePair<string, string>(property.Name, dependent.Name));
    }

    public void CheckRules()
    {
      if (_rules == null) return;
      foreach (string name in _rules.Select(r => r.Args.Property.Name).Distinct().ToList()) Check(name);
    }

    public void CheckRules(string propertyName)
    {
      Check(propertyName);
      if (_dependents != null)
        foreach (var d in _dependents.Where(d => d.Key == propertyName).ToList()) Check(d.Value);
    }

    public void CheckRules(IPropertyInfo propertyInfo)
    {
      CheckRules(propertyInfo.Name);
    }

    private void Check(string propertyName)
    {
      if (_rules == null) return;
      bool broken = false, stop = false;
      foreach (Rule rule in _rules.Where(r => r.Args.Property.Name == propertyName).OrderBy(r => r.Priority).ToList())
      {
        string message = null;
        if (!stop && !(broken && rule.Priority > 0) && !rule.Handler(Target, rule.Args))
        {
          message = rule.Args.Description ?? string.Empty;
          broken = true;
          stop = rule.Args.StopProcessing;
        }
        while (_broken.Count <= rule.Index) _broken.Add(null);
        _broken[rule.Index] = message;
      }
    }
  }

  /// <summary>Common rules; the property's value is read from the target by the rule's property name.</summary>
  public static class CommonRules
  {
    public class MaxLengthRuleArgs : DecoratedRuleArgs
    {
      public MaxLengthRuleArgs(IPropertyInfo propertyInfo, int maxLength) : base(propertyInfo) { Add("MaxLength", maxLength); }
    }

    public class MinValueRuleArgs<T> : DecoratedRuleArgs
    {
      public MinValueRuleArgs(IPropertyInfo propertyInfo, T minValue) : base(propertyInfo) { Add("MinValue", minValue); }
    }

    public class MaxValueRuleArgs<T> : DecoratedRuleArgs
    {
      public MaxValueRuleArgs(IPropertyInfo propertyInfo, T maxValue) : base(propertyInfo) { Add("MaxValue", maxValue); }
    }

    private static object Value(object target, RuleArgs e)
    {
      return target.GetType().GetProperty(e.Property.Name).GetValue(target, null);
    }

    public static bool StringRequired(object target, RuleArgs e)
    {
      if (!string.IsNullOrEmpty(Convert.ToString(Value(target, e)))) return true;
      e.Description = e.Property.FriendlyName + " é obrigatório.";
      return false;
    }

    public static bool StringMaxLength(object target, RuleArgs e)
    {
      int max = Convert.ToInt32(((DecoratedRuleArgs)e).Values["MaxLength"]);
      string value = Convert.ToString(Value(target, e));
      if (value == null || value.Length <= max) return true;
      e.Description = e.Property.FriendlyName + " não pode ter mais de " + max + " caracteres.";
      return false;
    }

    public static bool MinValue<T>(object target, RuleArgs e)
    {
      var min = (T)((DecoratedRuleArgs)e).Values["MinValue"];
      if (Comparer<T>.Default.Compare((T)Value(target, e), min) >= 0) return true;
      e.Description = e.Property.FriendlyName + " não pode ser menor que " + min + ".";
      return false;
    }

    public static bool MaxValue<T>(object target, RuleArgs e)
    {
      var max = (T)((DecoratedRuleArgs)e).Values["MaxValue"];
      if (Comparer<T>.Default.Compare((T)Value(target, e), max) <= 0) return true;
      e.Description = e.Property.FriendlyName + " não pode ser maior que " + max + ".";
      return false;
    }
  }
}
