/*
 * Holds one participant's record in an evaluation group, with identity, role flags, a photo and
 * the list of scores received, and derives per-factor averages, extremes and self-evaluation
 * figures from those scores. Every derived figure is computed on first read from AVFFRNTUseDatas,
 * in some cases joined with EvalGroup.AllowedAVFs or EvalGroup.Participations, and then cached in
 * a private field, often guarded by an _Initialized flag. Nothing clears these caches, so the
 * score list and EvalGroup must be filled before any aggregate is read. Per-factor dictionaries
 * are keyed by the factor description after Trim, Unicode normalization and replacing matches of
 * BusObjects.AVF.DescriptionAntiPattern with "_", and the E... lookup methods expect that
 * sanitized form.
 */
namespace BusinessPA.DAL {
  // Data transfer class in the Data Abstraction Layer - DAL

  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Csla.Serialization;
  using Csla;
  using System.Data.SqlClient;
  using MineRex;
  using System.Xml.Serialization;
  using System.Collections.ObjectModel;
  using System.Runtime.Serialization;
  using System.Windows.Media.Imaging;
  using CLInterfaces.EvaluationObjectModel;
  using System.Text.RegularExpressions;

  [Serializable()]
  public class ParticipationData : IParticipation {

    /// <summary>
    /// Serialized id of the owning group, exposed through EvaluationGroupId.
    /// </summary>
    public string EvalGroupId;

    /// <summary>
    /// Not serialized, so after deserialization this is null until set again, and every aggregate
    /// that reads EvalGroup would fail on a null reference.
    /// </summary>
    [NonSerialized]
    private EvalGroupData m_EvalGroup;

    private string m_CustomerCode;

    [NonSerialized]
    private DiscRPFBLine[] m_Feedbacks;
    [NonSerialized]
    private DiscRPFBLine[] m_DiscFeedbacks;
    [NonSerialized()]
    private Dictionary<string, AVFMediaData> m_AVFMedias;
    
    /// <summary>
    /// Unlike most caches below, this value and its flag carry no NonSerialized attribute, so a
    /// serialized copy keeps the computed total and does not recompute it.
    /// </summary>
    double? _PontuacaoDeAvaliadoNoGrupo;
    private bool PontuacaoDeAvaliadoNoGrupo_Initialized;
    
    [NonSerialized()]
    private Dictionary<string, AVFMediaData> m_MediasDeAvaliadoresAuxEmFatorNoAvaliado;
    [NonSerialized()]
    private bool MediasDeAvaliadoresAuxEmFatorNoAvaliado_Initialized;
    
    [NonSerialized()]
    private Dictionary<string, float?> m_MediasDeAvaliadoresEmAvaliadoEmFator;
    [NonSerialized()]
    private float? m_MediaDeAutoavaliacoesDeAvaliado;
    [NonSerialized()]
    private bool MediaDeAutoavaliacoesDeAvaliado_Initialized;
    [NonSerialized()]
    private Dictionary<string, float?> m_MediasDeAvaliadoEmFator;
    [NonSerialized()]
    private bool MediasDeAvaliadoEmFator_Initialized;
    [NonSerialized()]
    AVFMediaData _MaxMediaDoAvaliadoNoGrupo;
    [NonSerialized()]
    AVFMediaData _MinMediaDoAvaliadoNoGrupo;
    [NonSerialized()]
    Dictionary<string, float?> _NotasDeAutoAvalEmFatores;
    [NonSerialized()]
    bool NotasDeAutoAvalEmFatores_Initialized;
    
    [NonSerialized()]
    float? _MinNotaEmAvaliadoNoGrupo;
    [NonSerialized()]
    bool MinNotaEmAvaliadoNoGrupo_Initialized;

    /// <summary>
    /// Remembers the sanitized name of the first factor found to hold the lowest committed score;
    /// it is also serialized with the object.
    /// </summary>
    string _FatorDaMinNotaEmAvaliado;
    [NonSerialized()]
    float? _MediaDeAvaliadoresPrincNoAvaliado;
    [NonSerialized()]
    bool MediaDeAvaliadoresPrincNoAvaliado_Initialized;
    [NonSerialized()]
    float? _MediaDeAvaliadoresAuxNoAvaliado;
    [NonSerialized()]
    private bool MediaDeAvaliadoresAuxNoAvaliado_Initialized;
    [NonSerialized()]
    private float? _MaxNotaEmAvaliadoNoGrupo;
    [NonSerialized()]
    private bool MaxNotaEmAvaliadoNoGrupo_Initialized;

    string _FatorDaMaxNotaEmAvaliado;
    [NonSerialized()]
    float? _MinNotaDeAutoAval;
    [NonSerialized()]
    bool MinNotaDeAutoAval_Initialized;

    string _FatorDaMinNotaDeAutoAval;
    [NonSerialized()]
    float? _MaxNotaDeAutoAval;
    [NonSerialized()]
    bool MaxNotaDeAutoAval_Initialized;

    string _FatorDaMaxNotaDeAutoAval;
    [NonSerialized, NotUndoable]
    private BitmapImage m_Image;

    [NonSerialized()]
    private List<BusinessPA.BusObjects.AVFFRNTUse> m_AVFFRNTUses;

    /// <summary>
    /// The persisted score list; every aggregate in this class reads from it.
    /// </summary>
    private List<AVFFRNTUseData> m_AVFFRNTUseDatas;

    /// <summary>
    /// Built once from AVFFRNTUseDatas by Scores and excluded from both binary and XML
    /// serialization.
    /// </summary>
    [NonSerialized, XmlIgnore()]
    ReadOnlyCollection<IParticipationScore> m_Scores;

    /// <summary>
    /// Raw picture data that the Image property turns into a bitmap on first read.
    /// </summary>
    public byte[] ImageBytes;
    public int ConcurrencyId;

    [OnDeserialized]
    void OnDesserialized(StreamingContext context) {
      MyInitializeThis();
    }

    void MyInitializeThis() {
      AVFFRNTUses = new List<BusinessPA.BusObjects.AVFFRNTUse>();
    }

    #region IParticipation Members

    public string Id {
      get;
      set;
    }

    public string EvaluationGroupId => EvalGroupId;

    public string NonUserParticipantId {
      get;
      set;
    }

    public string UserParticipantId {
      get;
      set;
    }

    public string CustomerCode {
      get {
        return this.m_CustomerCode;
      }
      set {
        this.m_CustomerCode = value;
      }
    }

    public string Name {
      get;
      set;
    }

    public string ParticipantName => Name;

    public string Description {
      get;
      set;
    }

    /// <summary>
    /// Defaults to true, so a participant allows self-evaluation unless set otherwise.
    /// </summary>
    bool m_AllowAutoeval = true;
    
    public bool AllowAutoeval {
      get {
        return m_AllowAutoeval;
      }
      set {
        m_AllowAutoeval = value;
      }
    }

    public bool IsEvaluator {
      get;
      set;
    }

    public bool IsEvaluated {
      get;
      set;
    }

    public bool IsAuxiliaryEvaluator {
      get;
      set;
    }

    #endregion

    /// <summary>
    /// Transient property to hold an evaluation group object.
    /// Does NOT persist at database
    /// </summary>
    public EvalGroupData EvalGroup {
      get {
        return this.m_EvalGroup;
      }
      set {
        this.m_EvalGroup = value;
      }
    }

    /// <summary>
    /// Transient property to hold an array of feedbacks that generates
    /// this participant
    /// </summary>
    public DiscRPFBLine[] Feedbacks {
      get {
        // Replaces null with an empty array, so callers can iterate without a null check.
        if (this.m_Feedbacks == null) {
          this.m_Feedbacks = new DiscRPFBLine[0];
        }
        return this.m_Feedbacks;
      }
      set {
        this.m_Feedbacks = value;
      }
    }

    /// <summary>
    /// Transient property to hold an array of discresponses feedbacks that generates
    /// this participant
    /// </summary>
    public DiscRPFBLine[] DiscFeedbacks {
      get {
        if (this.m_DiscFeedbacks == null) {
          this.m_DiscFeedbacks = new DiscRPFBLine[0];
        }
        return this.m_DiscFeedbacks;
      }
      set {
        this.m_DiscFeedbacks = value;
      }
    }

    public Dictionary<string, AVFMediaData> AVFMedias
    {
      get {
        if( m_AVFMedias == null) {
          m_AVFMedias = new Dictionary<string, AVFMediaData>();
          // Looks up participations in the group with this Id and flattens their score lists. The
          // scores therefore come through EvalGroup.Participations and not from this instance's
          // own AVFFRNTUseDatas, so EvalGroup must be set and must contain this participation.
          var evalUsesInGr = EvalGroup.Participations.Where(p => p.Id == this.Id).SelectMany(p => p.AVFFRNTUseDatas);
          var evalUsesOfEvalzdInGr = evalUsesInGr.Where(n=> n.EvaluatorType == (byte)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator);
          // With no committed-evaluator scores the empty dictionary is returned and stays cached,
          // because m_AVFMedias is no longer null; the max and min fields are left null.
          if (evalUsesOfEvalzdInGr.Count() == 0) { return m_AVFMedias; }
          // Groups scores by factor and joins them to the group's allowed factors, averaging NT
          // per factor. GroupBy never yields an empty group, so the y part of the key is always
          // true and the join matches on Id alone; factors that are not allowed are dropped.
          var avfsMedias = evalUsesOfEvalzdInGr.GroupBy(n => n.AVFId).Select(g=>new {AVFId=g.Key, NotasNoFator= g.ToList()}).Join(EvalGroup.AllowedAVFs, o => new { x = o.AVFId, y = (o.NotasNoFator.Count>0) }, av => new { x = av.Id, y = true }, (o, av) => new { AVFId = av.Id, AVFName = av.Description, Media = o.NotasNoFator.Average(u => u.NT) });
          foreach( var avm in avfsMedias) {
            AVFMediaData avfMediaData = new AVFMediaData { 
              AVFId = avm.AVFId,
              AVFName = avm.AVFName,
              Media = avm.Media
            };
            // Keys by the sanitized description. Dictionary.Add throws if two allowed factors
            // sanitize to the same key.
            m_AVFMedias.Add(Regex.Replace(avm.AVFName.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), avfMediaData);
          }
          // Single pass for the extremes. The strict comparisons keep the first entry on ties: for
          // A at 4.0 and B at 4.0, A stays both max and min. For A with scores 3 and 5 (average 4)
          // and B with 2, A gets IsMaxMedia and B gets IsMinMedia.
          if (m_AVFMedias.Count() > 0) {
            var maxAVFMediaData = m_AVFMedias.First().Value;
            var minAVFMediaData = maxAVFMediaData;
            foreach(var kv in m_AVFMedias) {
              if (kv.Value.Media > maxAVFMediaData.Media) {
                maxAVFMediaData = kv.Value;
              }
              if (kv.Value.Media < minAVFMediaData.Media) {
                minAVFMediaData = kv.Value;
              }
            }
            maxAVFMediaData.IsMaxMedia = true;
            minAVFMediaData.IsMinMedia = true;
            _MaxMediaDoAvaliadoNoGrupo = maxAVFMediaData;
            _MinMediaDoAvaliadoNoGrupo = minAVFMediaData;
          }
          
        }
        return m_AVFMedias;
      }
     }
    
     public double? PontuacaoDeAvaliadoNoGrupo {
       get {
         if( !PontuacaoDeAvaliadoNoGrupo_Initialized) {
           // Reads this instance's own score list, not the group lookup used by AVFMedias, and
           // keeps only committed-evaluator scores.
           var evalUsesOfEvaluated = AVFFRNTUseDatas.Where(n => n.EvaluatorType == (byte)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator);
           if (evalUsesOfEvaluated.Count() > 0)
           {
             // The total stays null when there are no committed scores, which callers can tell
             // apart from a total of zero.
             _PontuacaoDeAvaliadoNoGrupo = evalUsesOfEvaluated.Sum(o => o.NT);
           }
           PontuacaoDeAvaliadoNoGrupo_Initialized = true;
         }
        return _PontuacaoDeAvaliadoNoGrupo;
       }
     }

     public bool AvaliadoTemMaiorPontuacaoNoGrupo() {
       // True when this Id appears in the group's list of top-scored ids. A null Id always gives
       // false, because FirstOrDefault returning null reads as not found.
       return EvalGroup.IdsMaioresAvaliadosNoGrupo.FirstOrDefault(o=> o == this.Id) != null;
     }

     public bool AvaliadoTemMenorPontuacaoNoGrupo() {
       return EvalGroup.IdsMenoresAvaliadosNoGrupo.FirstOrDefault(o=> o == this.Id) != null;
     }

     /// <summary>
     /// Looks up the committed-evaluator average for a sanitized factor name in AVFMedias, which
     /// triggers that computation on first use, and returns null when the factor is absent.
     /// </summary>
     public AVFMediaData MediaDeAvaliadoresPrincEmFatorNoAvaliado( string fator) {
       AVFMediaData m = null;
       if( this.AVFMedias.TryGetValue(fator, out m)) {
         return m;
       }
       return null;
     }

     public AVFMediaData MediaDeAvaliadoresAuxEmFatorNoAvaliado( string fator) {
       // Reading the property builds the third-party dictionary on first use.
       if (MediasDeAvaliadoresAuxEmFatorNoAvaliado.ContainsKey( fator)) {
         return MediasDeAvaliadoresAuxEmFatorNoAvaliado[fator];
       }
       return null;
     }
     
     public Dictionary<string, AVFMediaData> MediasDeAvaliadoresAuxEmFatorNoAvaliado {
       get {
         if (!MediasDeAvaliadoresAuxEmFatorNoAvaliado_Initialized) {
           // Same grouping, join and key sanitizing as AVFMedias, but over this instance's own
           // scores from third-party evaluators, with no max or min marking. Duplicate sanitized
           // keys make Add throw.
           m_MediasDeAvaliadoresAuxEmFatorNoAvaliado = new Dictionary<string, AVFMediaData>();
           (from o in
           (from n in AVFFRNTUseDatas
            where n.EvaluatorType == (byte)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator
            select n).GroupBy(n => n.AVFId).Select(g => new { AVFId = g.Key, NotasNoFator = g.ToList() })
               join av in EvalGroup.AllowedAVFs
                 on new { x = o.AVFId, y = (o.NotasNoFator.Count > 0) }
                 equals new { x = av.Id, y = true }
               select new AVFMediaData {
                 AVFId = av.Id,
                 AVFName = av.Description,
                 Media = o.NotasNoFator.Average(u => u.NT)
               }).ToList().ForEach(omedau => m_MediasDeAvaliadoresAuxEmFatorNoAvaliado.Add(Regex.Replace(omedau.AVFName.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), omedau))
               ;
           MediasDeAvaliadoresAuxEmFatorNoAvaliado_Initialized = true;
         }
         return m_MediasDeAvaliadoresAuxEmFatorNoAvaliado;
       }
     }

     public Dictionary<string, float?> MediasDeAvaliadoresEmAvaliadoEmFator {
       get {
         // Cached by a null check rather than a flag. The dictionary is assigned before the query
         // runs, so later reads return it even when it stayed empty.
         if( m_MediasDeAvaliadoresEmAvaliadoEmFator == null ) {
           m_MediasDeAvaliadoresEmAvaliadoEmFator = new Dictionary<string, float?>();
           // Pools committed and third-party scores before averaging, so each factor's mean weighs
           // every score equally whatever its evaluator type: scores 2 and 4 from committed
           // evaluators and 6 from a third party give 4.
           var avaliadorAvaliadoAValiado = (
               from n in AVFFRNTUseDatas 
               where n.EvaluatorType == (byte) AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator || 
               n.EvaluatorType == (byte) AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator
               select n)
               .GroupBy(n => n.AVFId).Select(g => new { AVFId = g.Key, NotasNoFator = g.ToList() });
            if (avaliadorAvaliadoAValiado.Count() > 0) {
              (from o in avaliadorAvaliadoAValiado
               join av in EvalGroup.AllowedAVFs on o.AVFId equals av.Id
               select new {
                AVFName = av.Description,
                Media = o.NotasNoFator.Average(u => u.NT)
              }).ToList().ForEach(omedau => m_MediasDeAvaliadoresEmAvaliadoEmFator.Add(Regex.Replace(omedau.AVFName.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), omedau.Media))
              ;
            }
         }
         return m_MediasDeAvaliadoresEmAvaliadoEmFator;
       }
     }

     public float? MediaDeAutoavaliacoesDeAvaliado {
       get {
         if ( !MediaDeAutoavaliacoesDeAvaliado_Initialized )
         {
           // A self-evaluation is any row whose evaluator and evaluated ids match, whatever its
           // EvaluatorType. The average stays null when there are none.
           var evalUses = AVFFRNTUseDatas.Where(n => n.EvaluatorId == n.EvaluatedId);
           if(evalUses.Count() > 0)
           {
             m_MediaDeAutoavaliacoesDeAvaliado = evalUses.Average( o => o.NT);
           }
           MediaDeAutoavaliacoesDeAvaliado_Initialized = true;
         }
         return m_MediaDeAutoavaliacoesDeAvaliado;
       }
     }
     
     public Dictionary<string, float?> MediasDeAvaliadoEmFator {
       get {
         if (!MediasDeAvaliadoEmFator_Initialized) {
           m_MediasDeAvaliadoEmFator = new Dictionary<string, float?>();
           // Builds the same pooled committed and third-party averages as
           // MediasDeAvaliadoresEmAvaliadoEmFator, but in a separate dictionary with its own flag.
           var avaliadorAvaliadoAValiado = 
             (from n in AVFFRNTUseDatas
              where n.EvaluatorType == (byte)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator
              || n.EvaluatorType == (byte)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator
              select n).GroupBy(n => n.AVFId).Select(g => new { AVFId = g.Key, NotasNoFator = g.ToList() });
            if (avaliadorAvaliadoAValiado.Count() > 0) {
             (from o in avaliadorAvaliadoAValiado
              join av in EvalGroup.AllowedAVFs 
              on new { x = o.AVFId, y = (o.NotasNoFator.Count>0)} 
              equals new { x = av.Id, y = true }
              select new {
                AVFName = av.Description,
                Media = o.NotasNoFator.Average(u => u.NT)
              }).ToList().ForEach(omedau => m_MediasDeAvaliadoEmFator.Add(Regex.Replace(omedau.AVFName.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), omedau.Media))
              ;
            }
           MediasDeAvaliadoEmFator_Initialized = true;
         }
         return m_MediasDeAvaliadoEmFator;
       }
     }

     public AVFMediaData MaxMediaDoAvaliadoNoGrupo {
       get {
         // Reading AVFMedias.Count builds the dictionary on first use, and that build sets
         // _MaxMediaDoAvaliadoNoGrupo. If the dictionary is empty the field stays null and null is
         // returned.
         if (_MaxMediaDoAvaliadoNoGrupo != null || AVFMedias.Count > 0) {
           return _MaxMediaDoAvaliadoNoGrupo;
         }
         return null;
       }
     }

    /// <summary>
    /// fator is the sanitized factor name
    /// </summary>
    /// <param name="fator"></param>
    /// <returns></returns>
    public bool? EFatorDaMaxMediaDoAvaliadoNoGrupo(string fator) {
      // Compares averages by value, not by entry, so when two factors tie at the maximum both
      // return true. The result is never null; a missing factor or missing maximum gives false.
      var f = MediaDoAvaliadoEmFatorNoGrupo(fator);
      if (f!=null) {
        var m = MaxMediaDoAvaliadoNoGrupo;
        if (m != null) {
          return f.Media == m.Media;
        }
        return false;
      }
      return false;
    }

     public AVFMediaData MinMediaDoAvaliadoNoGrupo {
       get {
        // Reading AVFMedias first fills _MinMediaDoAvaliadoNoGrupo; otherwise this behaves like
        // MaxMediaDoAvaliadoNoGrupo.
        if (_MinMediaDoAvaliadoNoGrupo != null || AVFMedias.Count > 0) {
          return _MinMediaDoAvaliadoNoGrupo;
        }
        return null;
       }
     }

    /// <summary>
    /// fator is the sanitized description of averall factor
    /// </summary>
    /// <param name="fator"></param>
    /// <returns></returns>
     public AVFMediaData MediaDoAvaliadoEmFatorNoGrupo(string fator) {
       // The key must already be sanitized exactly as AVFMedias builds it, including Trim.
       if (this.AVFMedias.ContainsKey(fator)) {
         return this.AVFMedias[fator];
       }
      return null;
    }

    /// <summary>
    /// fator is the sanitized description of averall factor
    /// </summary>
    /// <param name="fator"></param>
    /// <returns></returns>
     public bool? EFatorDaMinMediaDoAvaliadoNoGrupo(string fator) {
      // Ties at the minimum average also give true for every tied factor.
      var f = MediaDoAvaliadoEmFatorNoGrupo(fator);
      if (f!=null) {
        var m = MinMediaDoAvaliadoNoGrupo;
        if (m != null) {
          return f.Media == m.Media;
        }
        return false;
      }
      return false;
    }

    public Dictionary<string, float?> NotasDeAutoAvalEmFatores {
      get {
        if (!NotasDeAutoAvalEmFatores_Initialized) {
          _NotasDeAutoAvalEmFatores = new Dictionary<string, float?>();
          // Walks the allowed factors in the group's order and takes the first self-evaluation row
          // for each one. Factors without such a row are left out rather than stored as null, and
          // two factors with the same sanitized name make Add throw.
          foreach (var av in EvalGroup.AllowedAVFs) {
            var au = AVFFRNTUseDatas.FirstOrDefault(n => (n.AVFId == av.Id) && (n.EvaluatorId == n.EvaluatedId));
            if (au != null) {
              _NotasDeAutoAvalEmFatores.Add(Regex.Replace(av.Description.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), au.NT);
            }
          }
          NotasDeAutoAvalEmFatores_Initialized = true;
        }
        return _NotasDeAutoAvalEmFatores;
      }
    }

    public float? NotaDeAutoAvalEmFator( string fator ) {
      if ( NotasDeAutoAvalEmFatores.TryGetValue( fator, out float? v)) {
        // The coalescing with null returns v unchanged, so a stored null and a missing factor both
        // give null.
        return v ?? null;
      }
      return null;
    }

    public float? MinNotaEmAvaliadoNoGrupo {
      get {
        if (!MinNotaEmAvaliadoNoGrupo_Initialized) {
          // Lowest committed-evaluator score on this participant's own rows. Min on nullable
          // values skips nulls, and the cached result stays null when there are no committed rows.
          var notasInGr = from u in AVFFRNTUseDatas
                          where u.EvaluatorType == (byte)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator
                          select u.NT;
          if (notasInGr.Count() > 0) {
            _MinNotaEmAvaliadoNoGrupo = notasInGr.Min();
          }
          MinNotaEmAvaliadoNoGrupo_Initialized = true;
        }
        return _MinNotaEmAvaliadoNoGrupo;
      }
    }
     
    /// <summary>
    /// Determina se a nota é do fator dado
    /// </summary>
    /// <param name="fator"></param>
    /// <returns></returns>
     public bool? EFatorDaMinNotaEmAvaliado(string fator) {
      // The search runs only until one factor has matched. After that the cached name is compared
      // directly, so a later call with a different factor returns false even if that factor holds
      // the same lowest score.
      if (string.IsNullOrEmpty(_FatorDaMinNotaEmAvaliado))
      {
          // Matches rows whose factor sanitizes to the given name and whose NT equals the
          // committed minimum. The rows are not filtered by evaluator type, so a self or
          // third-party score equal to that minimum also matches. Unlike the dictionary keys, the
          // description is not trimmed here, so fator must be the untrimmed sanitized form.
          var fators = from u in AVFFRNTUseDatas
                       join f in EvalGroup.AllowedAVFs
                       on new { AVFId=u.AVFId, Fator=fator, NT = u.NT } 
                       equals new { AVFId = f.Id, Fator=Regex.Replace(f.Description.Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), NT = MinNotaEmAvaliadoNoGrupo }
                       select Regex.Replace(f.Description.Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_");
          if (fators.Count() > 0) {
            _FatorDaMinNotaEmAvaliado = fators.First();
          }
      }
      return fator == _FatorDaMinNotaEmAvaliado;
    }

    public float? MediaDeAvaliadoresPrincNoAvaliado {
      get {
        if (!MediaDeAvaliadoresPrincNoAvaliado_Initialized) {
          // Average of all committed-evaluator scores across every factor, with no per-factor
          // grouping: rows of 2, 4 and 9 give 5.
          var notasInGr = from u in AVFFRNTUseDatas
                          where u.EvaluatorType == (byte)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator
                          select u.NT;
          if (notasInGr.Count() > 0) {
            _MediaDeAvaliadoresPrincNoAvaliado = notasInGr.Average();
          }
          MediaDeAvaliadoresPrincNoAvaliado_Initialized = true;
        }
        return _MediaDeAvaliadoresPrincNoAvaliado;
      }
    }

    public float? MediaDeAvaliadoresAuxNoAvaliado {
      get {
        if (!MediaDeAvaliadoresAuxNoAvaliado_Initialized) {
          // Same averaging over third-party scores only; null when there are none.
          var notasInGr = from u in AVFFRNTUseDatas
                          where u.EvaluatorType == (byte)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator
                          select u.NT;
          if (notasInGr.Count() > 0) {
            _MediaDeAvaliadoresAuxNoAvaliado = notasInGr.Average();
          }
          MediaDeAvaliadoresAuxNoAvaliado_Initialized = true;
        }
        return _MediaDeAvaliadoresAuxNoAvaliado;
      }
    }

    public float? MaxNotaEmAvaliadoNoGrupo {
      get {
        if (!MaxNotaEmAvaliadoNoGrupo_Initialized) {
          // Highest committed-evaluator score on this participant's own rows; nulls are skipped
          // and the result is cached even when it stays null.
          var notasInGr = from u in AVFFRNTUseDatas
                          where u.EvaluatorType == (byte)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator
                          select u.NT;
          if (notasInGr.Count() > 0) {
            _MaxNotaEmAvaliadoNoGrupo = notasInGr.Max();
          }
          MaxNotaEmAvaliadoNoGrupo_Initialized = true;
        }
        return _MaxNotaEmAvaliadoNoGrupo;
      }
    }

    public bool? EFatorDaMaxNotaEmAvaliado(string fator) {
      // Caches only after the first match, like EFatorDaMinNotaEmAvaliado. It also skips Trim when
      // sanitizing and takes rows of any evaluator type whose NT equals the committed maximum.
      if (string.IsNullOrEmpty(_FatorDaMaxNotaEmAvaliado)) {
        var fators = from u in AVFFRNTUseDatas
                     join f in EvalGroup.AllowedAVFs
                     on new { AVFId = u.AVFId, Fator = fator, NT = u.NT }
                     equals new { AVFId = f.Id, Fator = Regex.Replace(f.Description.Normalize(), BusObjects.AVF.DescriptionAntiPattern,"_"), NT = MaxNotaEmAvaliadoNoGrupo }
                     select Regex.Replace(f.Description.Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_");
        if (fators.Count() > 0) {
          _FatorDaMaxNotaEmAvaliado = fators.First();
        }
      }
      return fator == _FatorDaMaxNotaEmAvaliado;
    }

    /// <summary>
    /// Retorna o valor mínimo dos valores de notas de avaliações de auto avaliação deste participante
    /// </summary>
    public float? MinNotaDeAutoAval {
      get {
        if (!MinNotaDeAutoAval_Initialized) {
          // Here self-scores are rows whose EvaluatorId equals UserParticipantId, which differs
          // from the EvaluatorId == EvaluatedId test in MediaDeAutoavaliacoesDeAvaliado and
          // NotasDeAutoAvalEmFatores.
          var notasInGr = from u in AVFFRNTUseDatas where u.EvaluatorId == this.UserParticipantId select u;
          if (notasInGr.Count() > 0) {
            _MinNotaDeAutoAval = notasInGr.Min(o => o.NT);
          }
          MinNotaDeAutoAval_Initialized = true;
        }
        return _MinNotaDeAutoAval;
      }
    }

    /// <summary>
    /// Determina se a nota é do fator dado
    /// </summary>
    /// <param name="fator"></param>
    /// <returns></returns>
    public bool? EFatorDaMinNotaDeAutoAval(string fator) {
      if (string.IsNullOrEmpty(_FatorDaMinNotaDeAutoAval)) {
        // Same first-match caching as the committed-score versions, but the description is trimmed
        // before sanitizing, so fator here matches the dictionary-key form. Rows are not limited
        // to self-evaluations, so any score equal to the minimum self-score counts.
        var fators = from u in AVFFRNTUseDatas
                     join f in EvalGroup.AllowedAVFs
                     on new { AVFId = u.AVFId, Fator = fator, NT = u.NT }
                     equals new { AVFId = f.Id, Fator = Regex.Replace(f.Description.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), NT = MinNotaDeAutoAval }
                     select Regex.Replace(f.Description.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_");
        if (fators.Count() > 0) {
          _FatorDaMinNotaDeAutoAval = fators.First();
        }
      }
      return _FatorDaMinNotaDeAutoAval == fator;
    }

    /// <summary>
    /// Retorna o valor máximo dos valores de notas de avaliações de auto avaliação deste participante
    /// </summary>
    public float? MaxNotaDeAutoAval {
      get {
        if (!MaxNotaDeAutoAval_Initialized) {
          // Highest NT among rows this participant scored as evaluator, cached once even when no
          // rows exist.
          var notasInGr = from u in AVFFRNTUseDatas where u.EvaluatorId == this.UserParticipantId select u;
          if (notasInGr.Count() > 0) {
            _MaxNotaDeAutoAval = notasInGr.Max(o => o.NT);
          }
          MaxNotaDeAutoAval_Initialized = true;
        }
        return _MaxNotaDeAutoAval;
      }
    }

    /// <summary>
    /// fator é a descrição sanitizada do fator, derivada de AVF.Description
    /// </summary>
    /// <param name="fator"></param>
    /// <returns></returns>
    public bool? EFatorDaMaxNotaDeAutoAval(string fator) {
      if (string.IsNullOrEmpty(_FatorDaMaxNotaDeAutoAval)) {
        // Trimmed sanitizing and first-match caching as in EFatorDaMinNotaDeAutoAval, compared
        // against the maximum self-score.
        var fators = from u in AVFFRNTUseDatas
                     join f in EvalGroup.AllowedAVFs
                     on new { AVFId = u.AVFId, Fator = fator, NT = u.NT }
                     equals new { AVFId = f.Id, Fator = Regex.Replace(f.Description.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), NT = MaxNotaDeAutoAval }
                     select Regex.Replace(f.Description.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_");
        if (fators.Count() > 0) {
          _FatorDaMaxNotaDeAutoAval = fators.First();
        }
      }
      return _FatorDaMaxNotaDeAutoAval == fator;
    }

    /// <summary>
    /// Returns a BitmapImage of the picture of this participant
    /// </summary>
    public BitmapImage Image {
      get {
        // The bitmap is cached only when the conversion returns non-null, so a null result is
        // rebuilt on the next read.
        if (this.m_Image != null) { return this.m_Image; }
        this.m_Image = Util.GetBitmapImageFromBytes(this.ImageBytes, 200);
        return this.m_Image;
      }
    }

    /// <summary>
    /// Returns or sets a list of AVFFRNTUse that this participant has made
    /// </summary>
    public List<BusinessPA.BusObjects.AVFFRNTUse> AVFFRNTUses {
      get {
        // Creates an empty list on first access. The list is not serialized and is reset after
        // deserialization, so it does not travel with the object.
        if (this.m_AVFFRNTUses == null) {
          this.m_AVFFRNTUses = new List<BusinessPA.BusObjects.AVFFRNTUse>();
        }
        return this.m_AVFFRNTUses;
      }
      set {
        this.m_AVFFRNTUses = value;
      }
    }

    /// <summary>
    /// Returns or sets a list of AVFFRNTUseData that will transfer the corresponding
    /// AVFFRNTUse data
    /// </summary>
    public List<AVFFRNTUseData> AVFFRNTUseDatas {
      get {
        // Replaces a null list with an empty one so the aggregates can query it. The setter does
        // not reset any cached aggregate.
        if (this.m_AVFFRNTUseDatas == null) {
          this.m_AVFFRNTUseDatas = new List<AVFFRNTUseData>();
        }
        return this.m_AVFFRNTUseDatas;
      }
      set {
        this.m_AVFFRNTUseDatas = value;
      }
    }

    /// <summary>
    /// Returns a read only collection (can not be altered) containing the scores
    /// that this participant got on the evaluations.
    /// </summary>
    [XmlIgnore()]
    public System.Collections.ObjectModel.ReadOnlyCollection<CLInterfaces.EvaluationObjectModel.IParticipationScore> Scores {
      get {
        if (this.m_Scores == null) {
          // Copies the current score list into an array once and wraps it read-only. Rows added to
          // AVFFRNTUseDatas later do not appear in Scores, and the cast requires each
          // AVFFRNTUseData to implement IParticipationScore.
          this.m_Scores = Array.AsReadOnly<IParticipationScore>(this.AVFFRNTUseDatas.ToArray());
        }
        return this.m_Scores;
      }
    }
  }
}
