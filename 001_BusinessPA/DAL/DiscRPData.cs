/*
 * Holds one organization's evaluation feedback data and computes cached statistics over it on
 * first read. Score records come from the participations of the groups in EvalgroupsData. For
 * per-factor results they are filtered by evaluator type, grouped by factor id, joined to
 * AllowedAVFs and averaged, then keyed by a normalized form of the factor description.
 * Organization-wide results instead pool the individual scores of evaluated participations. Each
 * cache is filled once and nothing here clears it, so the source arrays must be set before any
 * computed member is first read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BusinessPA.BusObjects;
using CLInterfaces.EvaluationObjectModel;


namespace BusinessPA.DAL
{
    /// <summary>
    /// Implements both interfaces over the same arrays: EvaluationGroups, EvaluationFactors and
    /// ParticipationScores are read-only views of EvalgroupsData, AllowedAVFs and Notas.
    /// </summary>
    public class DiscRPData : IOrgFeedbackData, IEvaluationContext
    {

        public bool HasWarnings { get; set; }
        /// <summary>
        /// Both ids read through CompanyInfo and Eval, so they throw NullReferenceException while
        /// those properties are unset.
        /// </summary>
        public int DummyCompanyInfoId { get { return CompanyInfo.DummyCompanyInfoId; } }
        public string DummyEvalId { get { return Eval.Id; } }
        public CompanyInfoData CompanyInfo { get; set; }
        public EVALData Eval { get; set; }
        public IEvaluation Evaluation { get { return Eval; } }

        public EvalGroupData[] EvalgroupsData;

        /// <summary>
        /// Cache for EvaluationGroups; excluded from binary serialization, so it is rebuilt from
        /// EvalgroupsData after deserialization.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        private ReadOnlyCollection<IEvaluationGroup> m_EvaluationGroups;
        [XmlIgnore]
        public ReadOnlyCollection<IEvaluationGroup> EvaluationGroups
        {
            get
            {
                if (m_EvaluationGroups == null)
                {
                    // Array.AsReadOnly wraps the array without copying, so edits to its elements
                    // show through but a later reassignment of EvalgroupsData does not; a null
                    // array makes AsReadOnly throw ArgumentNullException.
                    m_EvaluationGroups = Array.AsReadOnly<IEvaluationGroup>(EvalgroupsData);
                }
                return m_EvaluationGroups;
            }
        }

        [NonSerialized]
        [XmlIgnore]
        private ReadOnlyCollection<IEvaluationFactor> m_EvaluationFactors;
        [XmlIgnore]
        public ReadOnlyCollection<IEvaluationFactor> EvaluationFactors
        {
            get
            {
                if (m_EvaluationFactors == null)
                {
                    // Same wrapping over AllowedAVFs, built once on first read.
                    m_EvaluationFactors = Array.AsReadOnly<IEvaluationFactor>(AllowedAVFs);
                }
                return m_EvaluationFactors;
            }
        }

        public AVFFRNTUseData[] Notas;

        [NonSerialized]
        [XmlIgnore]
        private ReadOnlyCollection<IParticipationScore> m_ParticipationScores;
        [XmlIgnore]
        public ReadOnlyCollection<IParticipationScore> ParticipationScores
        {
            get
            {
                if (m_ParticipationScores == null)
                {
                    // Same wrapping over Notas, built once on first read.
                    m_ParticipationScores = Array.AsReadOnly<IParticipationScore>(Notas);
                }
                return m_ParticipationScores;
            }
        }

        public DeniedAVFData[] DeniedAvfs;
        public AVFData[] AllowedAVFs { get; set; }

        /// <summary>
        /// Excluded from binary serialization, so it is null after binary deserialization.
        /// </summary>
        [NonSerialized]
        public DiscRPLineData[] DetailLines;

        [NonSerialized]
        private DiscRPFBLine[] m_Feedbacks;
        public DiscRPFBLine[] Feedbacks
        {
            get
            {
                // Substitutes an empty array for null so callers can enumerate without a null
                // check; assigning null through the setter gives an empty array on the next read.
                if (m_Feedbacks == null)
                {
                    m_Feedbacks = new DiscRPFBLine[0];
                }
                return m_Feedbacks;
            }
            set
            {
                m_Feedbacks = value;
            }
        }

        /// <summary>
        /// Cache for AVFMedias; null means it has not been built yet.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, AVFMediaData> m_AVFMedias;
        public Dictionary<string, AVFMediaData> AVFMedias
        {
            get 
            {
                if (m_AVFMedias == null)
                {
                    m_AVFMedias =
                    new Dictionary<string, AVFMediaData>();
                    // Pools every committed-evaluator score record from every participation of
                    // every group, without checking IsEvaluated. It groups them by AVFId and joins
                    // each group to the AllowedAVFs entry with the same Id, dropping ids with no
                    // allowed factor. HasProps is always true on the left side because a LINQ
                    // group is never empty, so the join matches on Id alone.
                    var factorsWithProps =
                        from o in (from o in (from gg in EvalgroupsData
                                              from p in gg.Participations
                                              from n in p.AVFFRNTUseDatas
                                              where n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator
                                              group n by n.AVFId into g
                                              select new
                                                         {
                                                             AVFId = g.Key,
                                                             NotasNoFator =
                                                         g.ToList(),
                                                         })
                                   select o)
                        join av in AllowedAVFs on
                            new { o.AVFId, HasProps = o.NotasNoFator.Count > 0 } equals
                            new { AVFId = av.Id, HasProps = true }
                        select
                            new
                                {
                                    // For a factor with committed scores 3 and 5, Media is 4.
                                    AVFId = av.Id,
                                    AVFName = av.Description,
                                    Media =
                                o.NotasNoFator.Average(u => u.NT),
                                };
                    foreach (var f in factorsWithProps)
                    {
                        var m = new AVFMediaData
                                    {AVFId = f.AVFId, AVFName = f.AVFName, Media = f.Media};
                        // The key is the description trimmed, Unicode-normalized and with every
                        // AVF.DescriptionAntiPattern match replaced by an underscore, and callers'
                        // fator arguments must use the same form. Two factors whose descriptions
                        // reduce to the same key make Add throw ArgumentException, as do two
                        // AllowedAVFs entries sharing an Id, since the join then yields that group
                        // twice.
                        m_AVFMedias.Add(Regex.Replace(f.AVFName.Trim().Normalize(),
                                       AVF.DescriptionAntiPattern,"_"), m);
                    }
                    // Min and max are picked only when some factor has committed scores; otherwise
                    // both fields stay null.
                    if (m_AVFMedias.Count() > 0)
                    {
                        AVFMediaData IMINMedia = m_AVFMedias.First().Value;
                        AVFMediaData IMAXMedia = IMINMedia;
                        foreach (KeyValuePair<string, AVFMediaData> kv in m_AVFMedias)
                        {
                            // Strict comparisons keep the first entry met on ties, so with A=4,
                            // B=2, C=4 in enumeration order, A is flagged max and B min.
                            if (kv.Value.Media > IMAXMedia.Media)
                            {
                                IMAXMedia = kv.Value;
                            }
                            if (kv.Value.Media < IMINMedia.Media)
                            {
                                IMINMedia = kv.Value;
                            }
                        }
                        // The flags go on the same objects stored in the dictionary; with a single
                        // factor, both flags land on it.
                        IMAXMedia.IsMaxMedia = true;
                        IMINMedia.IsMinMedia = true;
                        _MaxMediaDeAvaliadoresPrincNaOrg = IMAXMedia;
                        _MinMediaDeAvaliadoresPrincNaOrg = IMINMedia;
                    }
                }
                return m_AVFMedias;
            }
        }
        [NonSerialized]
        private AVFMediaData _MinMediaDeAvaliadoresPrincNaOrg;
        public AVFMediaData MinMediaDeAvaliadoresPrincNaOrg
        {
            get
            {
                // Reading AVFMedias in this condition builds the dictionary and sets the field
                // when it is still null, so the return below sees the computed value; null comes
                // back only when no factor has committed scores.
                if (_MinMediaDeAvaliadoresPrincNaOrg == null && AVFMedias.Count == 0)
                {
                    return null;
                }
                return _MinMediaDeAvaliadoresPrincNaOrg;
            }
        }
        [NonSerialized]
        private AVFMediaData _MaxMediaDeAvaliadoresPrincNaOrg;
        /// <summary>
        /// Compares by value, so every factor tied at the lowest average returns true, not just the
        /// flagged one. An unknown key gives false, and null is never returned although the type
        /// allows it.
        /// </summary>
        public bool? EFatorDaMinMediaDeAvaliadoresPrincNaOrg(string fator)
        {
            if (!AVFMedias.ContainsKey(fator))
                return false;//mágico
            AVFMediaData IMinMedia = MinMediaDeAvaliadoresPrincNaOrg;
            if (IMinMedia != null)
                return IMinMedia.Media == MediaDeAvaliadoresPrincEmFatorNaOrg(fator);
            return false;//mágico
        }
        public AVFMediaData MaxMediaDeAvaliadoresPrincNaOrg
        {
            get
            {
                if (_MaxMediaDeAvaliadoresPrincNaOrg == null && AVFMedias.Count == 0)
                {
                    return null;
                }
                return _MaxMediaDeAvaliadoresPrincNaOrg;
            }
        }
        /// <summary>
        /// Mirrors the minimum check against the highest committed average, with the same tie and
        /// unknown-key behavior.
        /// </summary>
        public bool? EFatorDaMaxMediaDeAvaliadoresPrincNaOrg(string fator)
        {
            if (!AVFMedias.ContainsKey(fator))
                return false;//mágico
            AVFMediaData IMaxMedia = MaxMediaDeAvaliadoresPrincNaOrg;
            if (IMaxMedia != null)
                return IMaxMedia.Media == MediaDeAvaliadoresPrincEmFatorNaOrg(fator);
            return false;//mágico
        }
        /// <summary>
        /// Returns null for an unknown key instead of throwing.
        /// </summary>
        public float? MediaDeAvaliadoresPrincEmFatorNaOrg(string fator)
        {
            if (!AVFMedias.ContainsKey(fator))
                return null;//mágico
            return AVFMedias[fator].Media;
        }

        /// <summary>
        /// A separate flag is needed because null is also a valid result when there are no scores.
        /// </summary>
        [NonSerialized]
        private bool MediaDeNotasDeAvaliadoresPrincNaOrg_Initialized;
        [NonSerialized]
        private float? _MediaDeNotasDeAvaliadoresPrincNaOrg;
        public float? MediaDeNotasDeAvaliadoresPrincNaOrg
        {
            get
            {
                if (!MediaDeNotasDeAvaliadoresPrincNaOrg_Initialized)
                {
                    // Unlike AVFMedias, only participations with IsEvaluated count here. The
                    // result averages individual scores, not per-factor averages: scores 3 and 5
                    // on one factor and 2 on another give 10/3 ≈ 3.33, not 3.
                    var todasAsNotasDePrinc =
                    (from o in
                         (from gg in EvalgroupsData from p in gg.Participations where p.IsEvaluated select p)
                     from n in o.AVFFRNTUseDatas
                     where n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator
                     select n);
                    // Count() and Average() each run the query again; with no scores the result is
                    // left null and still cached.
                    if (todasAsNotasDePrinc.Count() > 0)
                    {
                        _MediaDeNotasDeAvaliadoresPrincNaOrg = todasAsNotasDePrinc.Select(n => n.NT).Average();
                    }
                    MediaDeNotasDeAvaliadoresPrincNaOrg_Initialized = true;
                }
                return _MediaDeNotasDeAvaliadoresPrincNaOrg;
            }
        }
        [NonSerialized]
        private int? _NumeroDeAvaliadosNaOrg;
        public int? NumeroDeAvaliadosNaOrg
        {
            get
            {
                if (!_NumeroDeAvaliadosNaOrg.HasValue)
                {
                    // Counts participations with IsEvaluated across all groups; HasValue serves as
                    // the initialized flag because a count is never null, so zero is cached too.
                    _NumeroDeAvaliadosNaOrg =
                    (from gg in EvalgroupsData from o in gg.Participations where o.IsEvaluated select o).Count();
                }
                return _NumeroDeAvaliadosNaOrg;
            }
        }

        [NonSerialized]
        private bool MediasDeAvaliadoresAuxEmFatorNaOrg_Initialized;
        [NonSerialized]
        private Dictionary<string, float?> m_MediasDeAvaliadoresAuxEmFatorNaOrg;
        public Dictionary<string, float?> MediasDeAvaliadoresAuxEmFatorNaOrg
        {
            get
            {
                if (!MediasDeAvaliadoresAuxEmFatorNaOrg_Initialized)
                {
                    m_MediasDeAvaliadoresAuxEmFatorNaOrg =
                        new Dictionary<string, float?>();
                    // Same grouping, join and key normalization as AVFMedias but over
                    // third-party-evaluator scores, storing only the average; IsEvaluated is not
                    // checked, and duplicate normalized names also make Add throw.
                    var factorsWithProps =
                        from o in (from gg in EvalgroupsData
                                   from p in gg.Participations
                                   from n in p.AVFFRNTUseDatas
                                   where n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator
                                   group n by n.AVFId into g
                                   select new
                                              {
                                                  AVFId = g.Key,
                                                  NotasNoFator =
                                              g.ToList(),
                                              })
                        join av in AllowedAVFs on
                            new { o.AVFId, HasProps = o.NotasNoFator.Count > 0 } equals
                            new { AVFId = av.Id, HasProps = true }
                        select
                            new
                                {
                                    AVFName = av.Description,
                                    Media =
                                o.NotasNoFator.Average(u => u.NT),
                                };
                    foreach (var f in factorsWithProps)
                    {
                        m_MediasDeAvaliadoresAuxEmFatorNaOrg.Add(Regex.Replace(f.AVFName.Trim().Normalize(),
                                                                AVF.DescriptionAntiPattern,"_"), f.Media);
                    }
                    MediasDeAvaliadoresAuxEmFatorNaOrg_Initialized = true;
                }
                return m_MediasDeAvaliadoresAuxEmFatorNaOrg;
            }
        }
        /// <summary>
        /// Null for a factor without third-party scores or for an unknown key.
        /// </summary>
        public float? MediaDeAvaliadoresAuxEmFatorNaOrg(string fator)
        {
            if (!MediasDeAvaliadoresAuxEmFatorNaOrg.ContainsKey(fator))
                return null;//mágico
            return MediasDeAvaliadoresAuxEmFatorNaOrg[fator];
        }

        [NonSerialized]
        private bool MediasDeAvaliadoresEmFatorNaOrg_Initialized;
        [NonSerialized]
        private Dictionary<string, float?> m_MediasDeAvaliadoresEmFatorNaOrg;
        public Dictionary<string, float?> MediasDeAvaliadoresEmFatorNaOrg
        {
            get
            {
                if (!MediasDeAvaliadoresEmFatorNaOrg_Initialized)
                {
                    m_MediasDeAvaliadoresEmFatorNaOrg =
                        new Dictionary<string, float?>();
                    // Pools committed and third-party scores of a factor into one average, so
                    // committed 4 and 6 plus third-party 2 give 4, not the mean of the two
                    // evaluator averages (5 and 2, giving 3.5).
                    var factorsWithProps =
                        from o in (from gg in EvalgroupsData
                                   from p in gg.Participations
                                   from n in p.AVFFRNTUseDatas
                                   where n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator || n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator
                                   group n by n.AVFId into g
                                   select new
                                              {
                                                  AVFId = g.Key,
                                                  NotasNoFator =
                                              g.ToList(),
                                              })
                        join av in AllowedAVFs on
                            new { o.AVFId, HasProps = o.NotasNoFator.Count > 0 } equals
                            new { AVFId = av.Id, HasProps = true }
                        select
                            new
                                {
                                    AVFName = av.Description,
                                    Media =
                                o.NotasNoFator.Average(u => u.NT),
                                };
                    foreach (var f in factorsWithProps)
                    {
                        m_MediasDeAvaliadoresEmFatorNaOrg.Add(Regex.Replace(f.AVFName.Trim().Normalize(),
                                                                AVF.DescriptionAntiPattern,"_"), f.Media);
                    }
                    MediasDeAvaliadoresEmFatorNaOrg_Initialized = true;
                }
                return m_MediasDeAvaliadoresEmFatorNaOrg;
            }
        }
        public float? MediaDeAvaliadoresEmFatorNaOrg(string fator)
        {
            if (!MediasDeAvaliadoresEmFatorNaOrg.ContainsKey(fator))
                return null;//mágico
            return MediasDeAvaliadoresEmFatorNaOrg[fator];
        }

        [NonSerialized]
        private bool MediaDeNotasDeAvaliadoresNaOrg_Initialized;
        [NonSerialized]
        private float? _MediaDeNotasDeAvaliadoresNaOrg;
        public float? MediaDeNotasDeAvaliadoresNaOrg
        {
            get
            {
                if (!MediaDeNotasDeAvaliadoresNaOrg_Initialized)
                {
                    // Pools committed and third-party scores, but only from participations with
                    // IsEvaluated.
                    var todasAsNotasDePrincEAux =
                    (from o in
                         (from gg in EvalgroupsData from p in gg.Participations where p.IsEvaluated select p)
                     from n in o.AVFFRNTUseDatas
                     where
                         n.EvaluatorType == (int) AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator ||
                         n.EvaluatorType == (int) AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator
                     select n);
                    if (todasAsNotasDePrincEAux.Count() > 0)
                        _MediaDeNotasDeAvaliadoresNaOrg = todasAsNotasDePrincEAux.Select(n => n.NT).Average();
                    MediaDeNotasDeAvaliadoresNaOrg_Initialized = true;
                }
                return _MediaDeNotasDeAvaliadoresNaOrg;
            }
        }

        [NonSerialized]
        private bool MediaDeNotasDeAvaliadoresAuxNaOrg_Initialized;
        [NonSerialized]
        private float? _MediaDeNotasDeAvaliadoresAuxNaOrg;
        public float? MediaDeNotasDeAvaliadoresAuxNaOrg
        {
            get
            {
                if (!MediaDeNotasDeAvaliadoresAuxNaOrg_Initialized)
                {
                    var todasAsNotasDeAux =
                    (from o in
                         (from gg in EvalgroupsData from p in gg.Participations where p.IsEvaluated select p)
                     from n in o.AVFFRNTUseDatas
                     where n.EvaluatorType == (int) AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator
                     select n);
                    // Here an empty result returns before the flag is set, so the query runs again
                    // on each later read until scores exist.
                    if (todasAsNotasDeAux.Count() == 0)
                        return null;//mágico
                    _MediaDeNotasDeAvaliadoresAuxNaOrg = todasAsNotasDeAux.Select(n => n.NT).Average();
                    MediaDeNotasDeAvaliadoresAuxNaOrg_Initialized = true;
                }
                return _MediaDeNotasDeAvaliadoresAuxNaOrg;
            }
        }

        [NonSerialized]
        private bool MinMediaDeAvaliadoresAuxNaOrg_Initialized;
        [NonSerialized]
        private float? _MinMediaDeAvaliadoresAuxNaOrg;
        public float? MinMediaDeAvaliadoresAuxNaOrg
        {
            get
            {
                if (!MinMediaDeAvaliadoresAuxNaOrg_Initialized)
                {
                    // Takes the minimum over the per-factor third-party averages, not over
                    // individual scores; it stays null when no factor has third-party scores.
                    if (MediasDeAvaliadoresAuxEmFatorNaOrg.Count > 0)
                    {
                        _MinMediaDeAvaliadoresAuxNaOrg =
                            (from kv in MediasDeAvaliadoresAuxEmFatorNaOrg
                             select kv.Value).Min();
                    }
                    MinMediaDeAvaliadoresAuxNaOrg_Initialized = true;
                }
                return _MinMediaDeAvaliadoresAuxNaOrg;
            }
        }

        [NonSerialized]
        private bool MaxMediaDeAvaliadoresAuxNaOrg_Initialized;
        [NonSerialized]
        private float? _MaxMediaDeAvaliadoresAuxNaOrg;
        public float? MaxMediaDeAvaliadoresAuxNaOrg
        {
            get
            {
                if (!MaxMediaDeAvaliadoresAuxNaOrg_Initialized)
                {
                    // Largest per-factor third-party average; factor averages 2.5 and 4 give 4.
                    if (MediasDeAvaliadoresAuxEmFatorNaOrg.Count > 0)
                    {
                        _MaxMediaDeAvaliadoresAuxNaOrg =
                            (from kv in MediasDeAvaliadoresAuxEmFatorNaOrg
                             select kv.Value).Max();
                    }
                    MaxMediaDeAvaliadoresAuxNaOrg_Initialized = true;
                }
                return _MaxMediaDeAvaliadoresAuxNaOrg;
            }
        }

        [NonSerialized]
        private bool MinMediaDeAvaliadoresNaOrg_Initialized;
        [NonSerialized]
        private float? _MinMediaDeAvaliadoresNaOrg;
        public float? MinMediaDeAvaliadoresNaOrg
        {
            get
            {
                if (!MinMediaDeAvaliadoresNaOrg_Initialized)
                {
                    // Uses the pooled per-factor averages, so factors at 4 and 3 yield 3.
                    if (MediasDeAvaliadoresEmFatorNaOrg.Count > 0)
                    {
                        _MinMediaDeAvaliadoresNaOrg =
                            (from kv in MediasDeAvaliadoresEmFatorNaOrg
                             select kv.Value).Min();
                    }
                    MinMediaDeAvaliadoresNaOrg_Initialized = true;
                }
                return _MinMediaDeAvaliadoresNaOrg;
            }
        }

        [NonSerialized]
        private bool MaxMediaDeAvaliadoresNaOrg_Initialized;
        [NonSerialized]
        private float? _MaxMediaDeAvaliadoresNaOrg;
        public float? MaxMediaDeAvaliadoresNaOrg
        {
            get
            {
                if (!MaxMediaDeAvaliadoresNaOrg_Initialized)
                {
                    // Largest pooled per-factor average; it stays null when no factor has
                    // committed or third-party scores.
                    if (MediasDeAvaliadoresEmFatorNaOrg.Count > 0)
                    {
                        _MaxMediaDeAvaliadoresNaOrg =
                            (from kv in MediasDeAvaliadoresEmFatorNaOrg
                             select kv.Value).Max();
                    }
                    MaxMediaDeAvaliadoresNaOrg_Initialized = true;
                }
                return _MaxMediaDeAvaliadoresNaOrg;
            }
        }
    }
}
