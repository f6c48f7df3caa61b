/*
 * Holds one evaluation group's data, meaning its participations, allowed and denied evaluation
 * factors and feedback lines, and derives group statistics from the notes and scores in each
 * participation's AVFFRNTUseDatas. Almost every statistic is a getter that computes on first read
 * and caches the result in a NonSerialized field. Binary serialization therefore carries only the
 * raw data, and a deserialized copy recomputes each statistic on demand. Per-factor results are
 * dictionaries keyed by the factor name after Trim, Normalize and replacement of
 * BusObjects.AVF.DescriptionAntiPattern matches with "_", so lookups expect keys in that same
 * form. No cache is cleared when Participations or AllowedAVFs is replaced, so both must be set
 * before any statistic is read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Linq;

namespace BusinessPA.DAL
{
	/// <summary>
	/// Binary serialization keeps the plain data fields and the Participations, DeniedAVFs and
	/// AllowedAVFs arrays. Every field marked NonSerialized comes back null or false, and its
	/// getter rebuilds it lazily.
	/// </summary>
	[Serializable()] 
	public class EvalGroupData : CLInterfaces.EvaluationObjectModel.IEvaluationGroup
	{
		public enum Roles { Evaluator = 1, Evaluated = 2 }

		public string Id { get; set; }
		public string EvalId;
		/// <summary>
		/// A read-only view of the public EvalId field; assign EvalId to change it.
		/// </summary>
		public string EvaluationId
		{
			get { return EvalId; }
		}
		public string Description;
		public bool HasChildren;
		public string ParentGroupId { get; set; }

		public string Title	{ get; set; }
		/// <summary>
		/// Defaults to true for new instances. Because the field is serialized, a deserialized copy
		/// keeps the stored value.
		/// </summary>
		private bool m_AllowAutoeval = true;
		public bool AllowAutoeval
		{
			get { return m_AllowAutoeval; }
			set { m_AllowAutoeval = value; }
		}

		public int ConcurrencyId;

		private ParticipationData[] m_Participations;
		/// <summary>
		/// Never returns null: a null backing array is replaced by an empty one on first read, so
		/// callers can enumerate without checks.
		/// </summary>
		public ParticipationData[] Participations
		{
			get 
			{ 
				if (m_Participations == null)
				{
					m_Participations = new ParticipationData[0];
				}
				return m_Participations; 
			}
			set { m_Participations = value; }
		}
		[NonSerialized]
		private ReadOnlyCollection<CLInterfaces.EvaluationObjectModel.IParticipation> m_roParticipations;
		/// <summary>
		/// This explicit interface implementation wraps the array in a read-only collection once,
		/// and the cast relies on array covariance from ParticipationData[] to IParticipation[].
		/// The wrapper keeps pointing at the array that was current at first read, so a later
		/// assignment to Participations is not seen through this view.
		/// </summary>
		ReadOnlyCollection<CLInterfaces.EvaluationObjectModel.IParticipation> CLInterfaces.EvaluationObjectModel.IEvaluationGroup.Participations
		{
			get {
				if (m_roParticipations == null)
				{
					m_roParticipations = Array.AsReadOnly((CLInterfaces.EvaluationObjectModel.IParticipation[])Participations);
				}
				return m_roParticipations;
			}
		}

		private DAL.DeniedAVFData[] m_DeniedAVFs;
		/// <summary>
		/// Like Participations, a null array reads as an empty one.
		/// </summary>
		public DAL.DeniedAVFData[] DeniedAVFs
		{
			get
			{
				if (m_DeniedAVFs == null)
				{
					m_DeniedAVFs = new DeniedAVFData[0];
				}
				return m_DeniedAVFs;
			}
			set
			{
				m_DeniedAVFs = value;
			}
		}

		private DAL.AVFData[] m_AllowedAVFs;
		/// <summary>
		/// Every per-factor statistic below iterates or joins against this list, so a factor absent
		/// from it never appears as a key.
		/// </summary>
		public DAL.AVFData[] AllowedAVFs
		{
			get
			{
				if (m_AllowedAVFs == null)
				{
					m_AllowedAVFs = new AVFData[0];
				}
				return m_AllowedAVFs;
			}
			set
			{
				m_AllowedAVFs = value;
			}
		}

		[NonSerialized]
		[System.Xml.Serialization.XmlIgnore()]
		private ReadOnlyCollection<CLInterfaces.EvaluationObjectModel.IEvaluationFactor> m_EvaluationFactors;
		[System.Xml.Serialization.XmlIgnore()]
		public ReadOnlyCollection<CLInterfaces.EvaluationObjectModel.IEvaluationFactor> EvaluationFactors
		{
			get {
				if (m_EvaluationFactors == null)
				{
					m_EvaluationFactors = Array.AsReadOnly((CLInterfaces.EvaluationObjectModel.IEvaluationFactor[])AllowedAVFs);
				}
				return m_EvaluationFactors;
			}
		}
		public int UserRole;
		[NonSerialized]
		private DAL.DiscRPFBLine[] m_Feedbacks;
		/// <summary>
		/// Marked NonSerialized, so feedback lines are lost in binary serialization and read back
		/// as an empty array.
		/// </summary>
		public DAL.DiscRPFBLine[] Feedbacks
		{
			get
			{
				if (m_Feedbacks == null)
				{
					m_Feedbacks = new DiscRPFBLine[0];
				}
				return m_Feedbacks;
			}
			set { m_Feedbacks = value; }
		}

		[NonSerialized]
		List<KeyValuePair<string, string>> m_MenoresAvaliadosPorFator;
		/// <summary>
		/// Lists (factor key, participation Id) pairs for participants whose media in a factor
		/// equals the lowest media found by MinMediaDeAvaliadosNoFator. Ties give one pair each:
		/// medias 3, 5 and 3 for A, B and C in factor X yield (X, A) and (X, C). Factors with no
		/// minimum, or a null minimum, are skipped. The key is built from afdat.Name, not
		/// Description.
		/// </summary>
		public List<KeyValuePair<string, string>> MenoresAvaliadosPorFator
		{
			get
			{
				if (m_MenoresAvaliadosPorFator == null)
				{
					m_MenoresAvaliadosPorFator = new List<KeyValuePair<string, string>>();
					foreach (AVFData afdat in this.AllowedAVFs)
					{
						// This normalized key is what gets passed both to
						// MinMediaDeAvaliadosNoFator and to each participation's lookup below.
						string thisfator = Regex.Replace(afdat.Name.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_");
						AVFMediaData minmediadatadofator = MinMediaDeAvaliadosNoFator(thisfator);
						if (minmediadatadofator?.Media != null)
						{
							foreach (ParticipationData pdat in this.Participations)
							{
								AVFMediaData mediadatadofator = pdat.MediaDeAvaliadoresPrincEmFatorNoAvaliado(thisfator);
								if (mediadatadofator != null)
								{
									// The comparison is against the minimum value itself, so every
									// tied participant matches, not only the one stored in the min
									// dictionary.
									if (mediadatadofator.Media == minmediadatadofator.Media)
									{
										m_MenoresAvaliadosPorFator.Add(new KeyValuePair<string, string>(thisfator, pdat.Id));
									}
								}
							}
						}
					}
				}
				return m_MenoresAvaliadosPorFator;
			}
		}

		[NonSerialized]
		List<KeyValuePair<string, string>> m_MaioresAvaliadosPorFator;
		/// <summary>
		/// Mirror of MenoresAvaliadosPorFator using the per-factor maximum. The inner scan covers
		/// every participation, including those that MaxMediasDeAvaliadosPorFator leaves out for
		/// not being IsEvaluated, so such a participant still matches if its media equals the
		/// maximum.
		/// </summary>
		public List<KeyValuePair<string, string>> MaioresAvaliadosPorFator
		{
			get
			{
				if (m_MaioresAvaliadosPorFator == null)
				{
					m_MaioresAvaliadosPorFator = new List<KeyValuePair<string, string>>();
					foreach (AVFData afdat in this.AllowedAVFs)
					{
						string thisfator = Regex.Replace(afdat.Name.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_");
						AVFMediaData maxmediadatadofator = MaxMediaDeAvaliadosNoFator(thisfator);
						if (maxmediadatadofator?.Media != null)
						{
							foreach (ParticipationData pdat in this.Participations)
							{
								AVFMediaData mediadatadofator = pdat.MediaDeAvaliadoresPrincEmFatorNoAvaliado(thisfator);
								if (mediadatadofator != null)
								{
									if (mediadatadofator.Media == maxmediadatadofator.Media)
									{
										m_MaioresAvaliadosPorFator.Add(new KeyValuePair<string, string>(thisfator, pdat.Id));
									}
								}
							}
						}
					}
				}
				return m_MaioresAvaliadosPorFator;
			}
		}

		// Relação de avaliados e suas notas mínimas por fator
		[NonSerialized]
		Dictionary<string, AVFMediaData> m_MinMediasDeAvaliadosPorFator;
		/// <summary>
		/// For each allowed factor, gathers every participation's non-null media in that factor and
		/// stores the AVFMediaData holding the lowest Media. Unlike the max version, no IsEvaluated
		/// filter is applied. A factor for which no participation returns a media gets no entry, so
		/// MinMediaDeAvaliadosNoFator returns null for it.
		/// </summary>
		public Dictionary<string, AVFMediaData> MinMediasDeAvaliadosPorFator
		{
			get
			{
				if (m_MinMediasDeAvaliadosPorFator == null)
				{
					m_MinMediasDeAvaliadosPorFator = new Dictionary<string, AVFMediaData>();
					foreach (AVFData afdat in this.AllowedAVFs)
					{
						string thisfator = Regex.Replace(afdat.Name.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_");
						List<AVFMediaData> medias = new List<AVFMediaData>();
						foreach (ParticipationData pdat in this.Participations)
						{
							AVFMediaData mediadatadofator = pdat.MediaDeAvaliadoresPrincEmFatorNoAvaliado(thisfator);
							if (mediadatadofator != null)
							{
								medias.Add(mediadatadofator);
							}
						}
						if (medias.Count > 0)
						{
							// Picks the first element whose Media equals the minimum, so among
							// ties the earliest participation in Participations order wins. Min
							// skips null medias; if all are null it yields null, and the first
							// null entry is chosen.
							AVFMediaData minmediadatadofator = medias.First(x => x.Media == medias.Min(o => o.Media));
							m_MinMediasDeAvaliadosPorFator.Add(thisfator, minmediadatadofator);
						}
					}
				}
				return m_MinMediasDeAvaliadosPorFator;
			}
		}
		// Relação de avaliados e suas notas máximas por fator
		[NonSerialized]
		Dictionary<string, AVFMediaData> m_MaxMediasDeAvaliadosPorFator;
		/// <summary>
		/// Works like MinMediasDeAvaliadosPorFator, but keeps only participations with IsEvaluated
		/// set and stores the entry with the highest Media.
		/// </summary>
		public Dictionary<string, AVFMediaData> MaxMediasDeAvaliadosPorFator
		{
			get
			{
				if (m_MaxMediasDeAvaliadosPorFator == null)
				{
					m_MaxMediasDeAvaliadosPorFator = new Dictionary<string, AVFMediaData>();
					foreach (AVFData afdat in this.AllowedAVFs)
					{
						string thisfator = Regex.Replace(afdat.Name.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_");
						List<AVFMediaData> medias = new List<AVFMediaData>();
						foreach (ParticipationData pdat in this.Participations)
						{
							if (pdat.IsEvaluated)
							{
								AVFMediaData mediadatadofator = pdat.MediaDeAvaliadoresPrincEmFatorNoAvaliado(thisfator);
								if (mediadatadofator != null)
								{
									medias.Add(mediadatadofator);
								}
							}
						}
						if (medias.Count > 0)
						{
							AVFMediaData maxmediadatadofator = medias.First(x => x.Media == medias.Max(o => o.Media));
							m_MaxMediasDeAvaliadosPorFator.Add(thisfator, maxmediadatadofator);
						}
					}
				}
				return m_MaxMediasDeAvaliadosPorFator;
			}
		}

		/// <summary>
		/// Returns null when the factor key has no entry. The first call builds
		/// MinMediasDeAvaliadosPorFator as a side effect.
		/// </summary>
		public AVFMediaData MinMediaDeAvaliadosNoFator(string fator)
		{
			AVFMediaData mddat;
			if (MinMediasDeAvaliadosPorFator.TryGetValue(fator, out mddat))
			{
				return mddat;
			}
			return null;
		}

		/// <summary>
		/// A lookup into MaxMediasDeAvaliadosPorFator that returns null when the key is absent; the
		/// dictionary is built on the first call.
		/// </summary>
		public AVFMediaData MaxMediaDeAvaliadosNoFator(string fator)
		{
			AVFMediaData mddat;
			if (MaxMediasDeAvaliadosPorFator.TryGetValue(fator, out mddat))
			{
				return mddat;
			}
			return null;
		}

		// Relação das medias de avaliados no fator
		[NonSerialized]
		Dictionary<string, AVFMediaData> m_AVFMedias;
		/// <summary>
		/// Averages, per allowed factor, the NT of all CommitedEvaluator entries across every
		/// participation, with no IsEvaluated filter, keyed by the normalized Description. Reading
		/// it also sets the group-level min and max AVFMediaData fields, which is why the MinMedia
		/// and MaxMedia properties below read AVFMedias first.
		/// </summary>
		public Dictionary<string, AVFMediaData> AVFMedias
		{
			get
			{
				if (m_AVFMedias == null)
				{
					m_AVFMedias = new Dictionary<string, AVFMediaData>();
					// Entries are grouped by AVFId. The Dummy part of the join key is
					// NotasNoFator.Count > 0, which holds for any group a group by produces, so
					// the join matches AVFId to avf.Id and drops ids not in AllowedAVFs. Average
					// over float? ignores null NT values and yields null if all are null.
					foreach (var a in from o in
														(from n in Participations.SelectMany(o => o.AVFFRNTUseDatas) where n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator group n by n.AVFId into g select new { AVFId = g.Key, NotasNoFator = g.ToList()})
					join avf in AllowedAVFs on new { Id = o.AVFId, Dummy = (o.NotasNoFator.Count > 0) } equals new { Id = avf.Id, Dummy = true }
					select new { AVFId = avf.Id, AVFName = avf.Description, Media = o.NotasNoFator.Average(u => u.NT)})
					{
						AVFMediaData avf_med_data = new AVFMediaData { AVFId = a.AVFId, AVFName = a.AVFName, Media = a.Media };
						// Dictionary.Add throws if two allowed factors normalize to the same key.
						m_AVFMedias.Add(Regex.Replace(a.AVFName.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), avf_med_data);
					}
					// A linear scan for the extremes, starting from the first entry. Strict
					// comparisons keep the earlier entry on ties, so exactly one entry is flagged
					// max and one min; with a single factor, both flags land on the same object.
					if (m_AVFMedias.Count() > 0)
					{
						AVFMediaData minAVFMddata = m_AVFMedias.First().Value;
						AVFMediaData maxAVFMddata = minAVFMddata;
						foreach (KeyValuePair<string, AVFMediaData> kvp in m_AVFMedias)
						{
							if (kvp.Value.Media > maxAVFMddata.Media)
								maxAVFMddata = kvp.Value;
							if (kvp.Value.Media < minAVFMddata.Media)
								minAVFMddata = kvp.Value;
						}
						// The flags are set on the same objects stored in the dictionary, so
						// readers of AVFMedias see IsMaxMedia and IsMinMedia on those entries.
						maxAVFMddata.IsMaxMedia = true;
						minAVFMddata.IsMinMedia = true;
						_MaxMediaDeAvaliadoresPrincNoGrupo = maxAVFMddata;
						_MinMediaDeAvaliadoresPrincNoGrupo = minAVFMddata;
					}
				}
				return m_AVFMedias;
			}
		}

		// Relação de maior nota dos avaliadores por fator
		[NonSerialized]
		Dictionary<string, float?> m_MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo;
		/// <summary>
		/// Holds the highest CommitedEvaluator NT per allowed factor, over participations that are
		/// IsEvaluated and have at least one entry, keyed by the normalized Description. Grouping
		/// is by Description, so two allowed factors that share a Description pool their notes into
		/// one entry.
		/// </summary>
		public Dictionary<string, float?> MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo
		{
			get
			{
				if (m_MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo == null)
				{
					m_MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo = new Dictionary<string, float?>();

					var _FRNTUsesofAVF = Participations.Where(p => p.IsEvaluated && p.AVFFRNTUseDatas.Count > 0)
					.SelectMany(o => o.AVFFRNTUseDatas).Where(n => n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator).ToList();
					var _matchedInfos = from f in AllowedAVFs join n in _FRNTUsesofAVF on f.Id equals n.AVFId
															group n by f.Description;

					foreach (var g in _matchedInfos)
					{
						if (g.Count() > 0)
						{
							List<AVFFRNTUseData> notas = g.ToList();
							// Max over float? skips nulls and returns null only if every NT in the
							// group is null.
							float? maxEm = notas.Max(n => n.NT);

							m_MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo.Add(Regex.Replace(g.Key.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), maxEm);
						}
					}
				}
				return m_MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo;
			}
		}

		// Relação de medias de avaliadores auxiliares por fator
		[NonSerialized]
		bool MediasDeAvaliadoresAuxEmFatorNoGrupo_Initialized = false;
		[NonSerialized]
		Dictionary<string, float?> m_MediasDeAvaliadoresAuxEmFatorNoGrupo;
		/// <summary>
		/// Holds the average ThirdPartyEvaluator NT per allowed factor, from evaluated
		/// participations only, keyed by the normalized Description. The Initialized flag, rather
		/// than a null check, marks the cache as built.
		/// </summary>
		public Dictionary<string, float?> MediasDeAvaliadoresAuxEmFatorNoGrupo
		{
			get
			{
				if (!MediasDeAvaliadoresAuxEmFatorNoGrupo_Initialized)
				{
					m_MediasDeAvaliadoresAuxEmFatorNoGrupo = new Dictionary<string, float?>();

					var _FRNTUsesofAVF = Participations.Where(p => p.IsEvaluated && p.AVFFRNTUseDatas.Count > 0)
						.SelectMany(o => o.AVFFRNTUseDatas).Where(n => n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator);
					var q =
							from o in _FRNTUsesofAVF
							group o by o.AVFId into g
							select new { AVFId = g.Key, NotasNoFator = g.ToList() };

					var _matchedInfos = from o in q join avf in AllowedAVFs on new { Id = o.AVFId, Dummy = (o.NotasNoFator.Count > 0) }
																							equals new { Id = avf.Id, Dummy = true }
															select new { AVFName = avf.Description
																												 , Media = o.NotasNoFator.Average(u => u.NT) };

					foreach (var a in _matchedInfos)
					{
						m_MediasDeAvaliadoresAuxEmFatorNoGrupo.Add(Regex.Replace(a.AVFName.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), a.Media);
					}
					MediasDeAvaliadoresAuxEmFatorNoGrupo_Initialized = true;
				}
				return m_MediasDeAvaliadoresAuxEmFatorNoGrupo;
			}
		}

		// Relação de notas dos avaliadores por fator
		[NonSerialized]
		bool MediasDeAvaliadoresEmFatorNoGrupo_Initialized = false;
		[NonSerialized]
		Dictionary<string, float?> m_MediasDeAvaliadoresEmFatorNoGrupo;
		/// <summary>
		/// Same shape as MediasDeAvaliadoresAuxEmFatorNoGrupo, but averages CommitedEvaluator and
		/// ThirdPartyEvaluator notes together, each note weighing equally. For example, committed
		/// notes 2 and 4 plus a third-party 6 give 4.
		/// </summary>
		public Dictionary<string, float?> MediasDeAvaliadoresEmFatorNoGrupo
		{
			get
			{
				if (!MediasDeAvaliadoresEmFatorNoGrupo_Initialized)
				{
					m_MediasDeAvaliadoresEmFatorNoGrupo = new Dictionary<string, float?>();

					var _FRNTUsesofAVF = Participations.Where(p => p.IsEvaluated && p.AVFFRNTUseDatas.Count > 0)
						.SelectMany(o => o.AVFFRNTUseDatas).Where(n => n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator || n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator);
					var q =
							from o in _FRNTUsesofAVF
							group o by o.AVFId into g
							select new { AVFId = g.Key, NotasNoFator = g.ToList() };

					var _matchedInfos = from o in q
															join avf in AllowedAVFs on new { Id = o.AVFId, Dummy = (o.NotasNoFator.Count > 0) }
																equals new { Id = avf.Id, Dummy = true }
															select new { AVFName = avf.Description
																												 , Media = o.NotasNoFator.Average(u => u.NT) };

					foreach (var a in _matchedInfos)
					{
						m_MediasDeAvaliadoresEmFatorNoGrupo.Add(Regex.Replace(a.AVFName.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), a.Media);
					}
					MediasDeAvaliadoresEmFatorNoGrupo_Initialized = true;
				}
				return m_MediasDeAvaliadoresEmFatorNoGrupo;
			}
		}

		// Relação de notas minimas dos avaliadores principais por fator
		[NonSerialized]
		Dictionary<string, float?> m_MinNotasDeAvaliadoresPrincEmFatoresNoGrupo;
		/// <summary>
		/// Holds the lowest CommitedEvaluator NT per allowed factor, with participations filtered
		/// and grouped the same way as the max version.
		/// </summary>
		public Dictionary<string, float?> MinNotasDeAvaliadoresPrincEmFatoresNoGrupo
		{
			get
			{
				if (m_MinNotasDeAvaliadoresPrincEmFatoresNoGrupo == null)
				{
					m_MinNotasDeAvaliadoresPrincEmFatoresNoGrupo = new Dictionary<string, float?>();
					
					var _FRNTUsesofAVF = Participations.Where(p => p.IsEvaluated && p.AVFFRNTUseDatas.Count > 0)
						.SelectMany(o => o.AVFFRNTUseDatas).Where(n => n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator).ToList();

					var _matchedInfos = from f in AllowedAVFs join n in _FRNTUsesofAVF on f.Id equals n.AVFId
															group n by f.Description;

					foreach (var g in _matchedInfos)
					{
						if (g.Count() > 0)
						{
							List<AVFFRNTUseData> notas = g.ToList();
							// The scan starts at the first note. A lifted < comparison is false
							// whenever either side is null, so a null first NT stays as the
							// result, and later null NT values are passed over.
							float? minEm = notas[0].NT;
							foreach(var n in notas)
							{
								if (n.NT < minEm)
								{
									minEm = n.NT;
									continue;
								}
							}
							m_MinNotasDeAvaliadoresPrincEmFatoresNoGrupo.Add(Regex.Replace(g.Key.Trim().Normalize(), BusObjects.AVF.DescriptionAntiPattern, "_"), minEm);
						}
					}
				}
				return m_MinNotasDeAvaliadoresPrincEmFatoresNoGrupo;
			}
		}
		/// <summary>
		/// Returns true when the factor's average in AVFMedias equals the group-wide lowest factor
		/// average, so an equal Media counts even if that factor is not the one flagged IsMinMedia.
		/// It returns false, never null, when the factor has no average or no minimum exists.
		/// </summary>
		public bool? EFatorDaMinMediaDeAvaliadoresPrincNoGrupo(string fator)
		{
			AVFMediaData mddat = MediaDeAvaliadoresPrincEmFatorNoGrupo(fator);
			if (mddat != null)
			{
				AVFMediaData minavfmeddat = MinMediaDeAvaliadoresPrincNoGrupo;
				if (minavfmeddat != null)
				{
					return (mddat.Media == minavfmeddat.Media);
				}
				else
					return false;
			}
			return false;
		}

		/// <summary>
		/// The max counterpart of EFatorDaMinMediaDeAvaliadoresPrincNoGrupo, comparing against
		/// MaxMediaDeAvaliadoresPrincNoGrupo.
		/// </summary>
		public bool? EFatorDaMaxMediaDeAvaliadoresPrincNoGrupo(string fator)
		{
			AVFMediaData mddat = MediaDeAvaliadoresPrincEmFatorNoGrupo(fator);
			if (mddat != null)
			{
				AVFMediaData maxavfmeddat = MaxMediaDeAvaliadoresPrincNoGrupo;
				if (maxavfmeddat != null)
				{
					return (mddat.Media == maxavfmeddat.Media);
				}
				else
					return false;
			}
			return false;
		}

		[NonSerialized]
		AVFMediaData _MinMediaDeAvaliadoresPrincNoGrupo;
		/// <summary>
		/// Building AVFMedias fills this field. While the field is still null, the condition reads
		/// AVFMedias.Count, which triggers that build; an empty AVFMedias returns null.
		/// </summary>
		public AVFMediaData MinMediaDeAvaliadoresPrincNoGrupo
		{
			get {
				if ((_MinMediaDeAvaliadoresPrincNoGrupo == null) && (AVFMedias.Count == 0))
					return null;
				return _MinMediaDeAvaliadoresPrincNoGrupo;
			}
			
		}
		[NonSerialized]
		AVFMediaData _MaxMediaDeAvaliadoresPrincNoGrupo;
		/// <summary>
		/// Uses the same lazy trigger as MinMediaDeAvaliadoresPrincNoGrupo, for the highest factor
		/// average.
		/// </summary>
		public AVFMediaData MaxMediaDeAvaliadoresPrincNoGrupo
		{
			get {
				if ((_MaxMediaDeAvaliadoresPrincNoGrupo == null) && (AVFMedias.Count == 0))
					return null;
				return _MaxMediaDeAvaliadoresPrincNoGrupo;
			}
		}

		/// <summary>
		/// Returns null when the factor has no entry; a present entry may itself hold null, as the
		/// min scan above shows.
		/// </summary>
		public float? MinNotaDeAvaliadoresPrincEmFatorNoGrupo(string fator)
		{
			if (MinNotasDeAvaliadoresPrincEmFatoresNoGrupo.ContainsKey(fator))
			{
				return MinNotasDeAvaliadoresPrincEmFatoresNoGrupo[fator];
			}
			return null;
		}

		public float? MaxNotaDeAvaliadoresPrincEmFatorNoGrupo(string fator)
		{
			if (MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo.ContainsKey(fator))
			{
				return MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo[fator];
			}
			return null;
		}

		/// <summary>
		/// A lookup into AVFMedias; the first call builds that dictionary along with the group min
		/// and max fields.
		/// </summary>
		public AVFMediaData MediaDeAvaliadoresPrincEmFatorNoGrupo(string fator)
		{
			if (AVFMedias.ContainsKey(fator))
			{
				return AVFMedias[fator];
			}
			return null;
		}

		[NonSerialized]
		bool MediaDeNotasDeAvaliadoresPrincNoGrupo_Initialized = false;
		[NonSerialized]
		float? _MediaDeNotasDeAvaliadoresPrincNoGrupo;
		/// <summary>
		/// A plain average of every CommitedEvaluator NT from evaluated participations, not an
		/// average of per-factor averages. Notes 2 and 4 in factor X and 6 in factor Y give 4,
		/// whereas the factor averages 3 and 6 would give 4.5. It stays null when there are no such
		/// notes.
		/// </summary>
		public float? MediaDeNotasDeAvaliadoresPrincNoGrupo
		{
			get
			{
				if (!MediaDeNotasDeAvaliadoresPrincNoGrupo_Initialized)
				{
					IEnumerable<float?> fnlist =
						(from p in Participations where p.IsEvaluated select p)
						.SelectMany(x => x.AVFFRNTUseDatas).Where(n => n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator)
							.Select(n => n.NT);

					// Count() includes null NT values, while Average over float? ignores them and
					// returns null if all are null.
					if (fnlist.Count() > 0)
						_MediaDeNotasDeAvaliadoresPrincNoGrupo = fnlist.Average();
					MediaDeNotasDeAvaliadoresPrincNoGrupo_Initialized = true;
				}
				return _MediaDeNotasDeAvaliadoresPrincNoGrupo;
			}
		}
		[NonSerialized]
		bool MinNotaDeAvaliadoresPrincNoGrupo_Initialized = false;
		[NonSerialized]
		float? _MinNotaDeAvaliadoresPrincNoGrupo;
		/// <summary>
		/// The lowest of the per-factor minimums; Min over float? skips null values.
		/// </summary>
		public float? MinNotaDeAvaliadoresPrincNoGrupo
		{
			get
			{
				if (!MinNotaDeAvaliadoresPrincNoGrupo_Initialized)
				{
					if (MinNotasDeAvaliadoresPrincEmFatoresNoGrupo.Count > 0)
						_MinNotaDeAvaliadoresPrincNoGrupo = MinNotasDeAvaliadoresPrincEmFatoresNoGrupo.Min(o => o.Value);
					MinNotaDeAvaliadoresPrincNoGrupo_Initialized = true;
				}
				return _MinNotaDeAvaliadoresPrincNoGrupo;
			}
		}
		/// <summary>
		/// Returns true only when the factor key exists and its minimum equals the group minimum;
		/// if both are null, the lifted == also gives true. The result is always plain true or
		/// false despite the nullable type.
		/// </summary>
		public bool? EFatorDaMinNotaDeAvaliadoresPrincNoGrupo(string fator)
		{
			return MinNotasDeAvaliadoresPrincEmFatoresNoGrupo.Any(kv => (kv.Key == fator && kv.Value == MinNotaDeAvaliadoresPrincNoGrupo));
		}
		[NonSerialized]
		bool MaxNotaDeAvaliadoresPrincNoGrupo_Initialized = false;
		[NonSerialized]
		float? _MaxNotaDeAvaliadoresPrincNoGrupo;
		/// <summary>
		/// The highest of the per-factor maximums, or null when no factor has notes.
		/// </summary>
		public float? MaxNotaDeAvaliadoresPrincNoGrupo
		{
			get
			{
				if (!MaxNotaDeAvaliadoresPrincNoGrupo_Initialized)
				{
					if (MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo.Count > 0)
						_MaxNotaDeAvaliadoresPrincNoGrupo = MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo.Max(o => o.Value);
					MaxNotaDeAvaliadoresPrincNoGrupo_Initialized = true;
				}
				return _MaxNotaDeAvaliadoresPrincNoGrupo;
			}
		}
		/// <summary>
		/// The max counterpart of EFatorDaMinNotaDeAvaliadoresPrincNoGrupo.
		/// </summary>
		public bool? EFatorDaMaxNotaDeAvaliadoresPrincNoGrupo(string fator)
		{
			return MaxNotasDeAvaliadoresPrincEmFatoresNoGrupo.Any(kv => (kv.Key == fator && kv.Value == MaxNotaDeAvaliadoresPrincNoGrupo));
		}

		[NonSerialized]
		int? _NumeroDeAvaliadosNoGrupo;
		/// <summary>
		/// The count is cached in a nullable, so after the first read it always HasValue, even when
		/// the count is zero.
		/// </summary>
		public int? NumeroDeAvaliadosNoGrupo
		{
			get
			{
				if (!_NumeroDeAvaliadosNoGrupo.HasValue)
				{
					_NumeroDeAvaliadosNoGrupo = (from o in Participations where o.IsEvaluated select o).Count();
				}
				return _NumeroDeAvaliadosNoGrupo;
			}
		}
		[NonSerialized]
		int? _NumeroDeAvaliadoresAuxNoGrupo;
		/// <summary>
		/// Counts participations flagged IsAuxiliaryEvaluator, whether or not they have any notes.
		/// </summary>
		public int? NumeroDeAvaliadoresAuxNoGrupo
		{
			get
			{
				if (!_NumeroDeAvaliadoresAuxNoGrupo.HasValue)
				{
					_NumeroDeAvaliadoresAuxNoGrupo = (from o in Participations where o.IsAuxiliaryEvaluator select o).Count();
				}
				return _NumeroDeAvaliadoresAuxNoGrupo;
			}
		}
		[NonSerialized]
		int? _NumeroDeAvaliadoresPrincNoGrupo;
		/// <summary>
		/// Counts participations flagged IsEvaluator, cached like the other counts.
		/// </summary>
		public int? NumeroDeAvaliadoresPrincNoGrupo
		{
			get
			{
				if (!_NumeroDeAvaliadoresPrincNoGrupo.HasValue)
				{
					_NumeroDeAvaliadoresPrincNoGrupo = (from o in Participations where o.IsEvaluator select o).Count();
				}
				return _NumeroDeAvaliadoresPrincNoGrupo;
			}
		}
		/// <summary>
		/// Returns null for a factor with no third-party notes from evaluated participations.
		/// </summary>
		public float? MediaDeAvaliadoresAuxEmFatorNoGrupo(string fator)
		{
			if (MediasDeAvaliadoresAuxEmFatorNoGrupo.ContainsKey(fator))
			{
				return MediasDeAvaliadoresAuxEmFatorNoGrupo[fator];
			}
			return null;
		}

		public float? MediaDeAvaliadoresEmFatorNoGrupo(string fator)
		{
			if (MediasDeAvaliadoresEmFatorNoGrupo.ContainsKey(fator))
			{
				return MediasDeAvaliadoresEmFatorNoGrupo[fator];
			}
			return null;
		}

		[NonSerialized]
		float? _MediaDeNotasDeAvaliadoresNoGrupo;
		[NonSerialized]
		bool MediaDeNotasDeAvaliadoresNoGrupo_Initialized = false;
		/// <summary>
		/// Averages all committed and third-party notes from evaluated participations, each note
		/// weighing the same.
		/// </summary>
		public float? MediaDeNotasDeAvaliadoresNoGrupo
		{
			get
			{
				if (!MediaDeNotasDeAvaliadoresNoGrupo_Initialized)
				{
					IEnumerable<float?> fnlist =
						(from p in Participations where p.IsEvaluated select p)
						.SelectMany(x => x.AVFFRNTUseDatas).Where(n => n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator || n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator)
							.Select(n => n.NT);

					if (fnlist.Count() > 0)
							_MediaDeNotasDeAvaliadoresNoGrupo = fnlist.Average();
					MediaDeNotasDeAvaliadoresNoGrupo_Initialized = true;
				}
				return _MediaDeNotasDeAvaliadoresNoGrupo;
			}
		}

		[NonSerialized]
		float? _MediaDeNotasDeAvaliadoresAuxNoGrupo;
		[NonSerialized]
		bool MediaDeNotasDeAvaliadoresAuxNoGrupo_Initialized = false;
		/// <summary>
		/// Averages every third-party note across evaluated participations; the result is null when
		/// there are none.
		/// </summary>
		public float? MediaDeNotasDeAvaliadoresAuxNoGrupo
		{
			get
			{
				if (!MediaDeNotasDeAvaliadoresAuxNoGrupo_Initialized)
				{
					IEnumerable<float?> fnlist =
						(from p in Participations where p.IsEvaluated && p.AVFFRNTUseDatas.Count > 0 select p)
						.SelectMany(x => x.AVFFRNTUseDatas).Where(n => n.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.ThirdPartyEvaluator)
							.Select(n => n.NT);
					if (fnlist.Count() > 0)
							_MediaDeNotasDeAvaliadoresAuxNoGrupo = fnlist.Average();
					MediaDeNotasDeAvaliadoresAuxNoGrupo_Initialized = true;
				}
				return _MediaDeNotasDeAvaliadoresAuxNoGrupo;
			}
		}
		[NonSerialized]
		float? _MaxMediaDeAvaliadoresAuxNoGrupo;
		[NonSerialized]
		bool MaxMediaDeAvaliadoresAuxNoGrupo_Initialized = false;
		/// <summary>
		/// The highest of the per-factor third-party averages; Max over nullable values skips
		/// nulls.
		/// </summary>
		public float? MaxMediaDeAvaliadoresAuxNoGrupo
		{
			get
			{
				if (!MaxMediaDeAvaliadoresAuxNoGrupo_Initialized)
				{
					if (MediasDeAvaliadoresAuxEmFatorNoGrupo.Count > 0)
						_MaxMediaDeAvaliadoresAuxNoGrupo = MediasDeAvaliadoresAuxEmFatorNoGrupo.Max(kv => kv.Value);
					MaxMediaDeAvaliadoresAuxNoGrupo_Initialized = true;
				}
				return _MaxMediaDeAvaliadoresAuxNoGrupo;
			}
		}
		[NonSerialized]
		float? _MinMediaDeAvaliadoresAuxNoGrupo;
		[NonSerialized]
		bool MinMediaDeAvaliadoresAuxNoGrupo_Initialized = false;
		/// <summary>
		/// The lowest of the per-factor third-party averages, or null when that dictionary is
		/// empty.
		/// </summary>
		public float? MinMediaDeAvaliadoresAuxNoGrupo
		{
			get
			{
				if (!MinMediaDeAvaliadoresAuxNoGrupo_Initialized)
				{ 
					if (MediasDeAvaliadoresAuxEmFatorNoGrupo.Count > 0)
						_MinMediaDeAvaliadoresAuxNoGrupo = MediasDeAvaliadoresAuxEmFatorNoGrupo.Min(kv => kv.Value);
					MinMediaDeAvaliadoresAuxNoGrupo_Initialized = true;
				}
				return _MinMediaDeAvaliadoresAuxNoGrupo;
			}
		}
		[NonSerialized]
		float? _MaxMediaDeAvaliadoresNoGrupo;
		[NonSerialized]
		bool MaxMediaDeAvaliadoresNoGrupo_Initialized = false;
		/// <summary>
		/// The highest per-factor average of committed and third-party notes combined.
		/// </summary>
		public float? MaxMediaDeAvaliadoresNoGrupo
		{
			get
			{
				if (!MaxMediaDeAvaliadoresNoGrupo_Initialized)
				{
					if (MediasDeAvaliadoresEmFatorNoGrupo.Count > 0)
						_MaxMediaDeAvaliadoresNoGrupo = MediasDeAvaliadoresEmFatorNoGrupo.Max(kv => kv.Value);
					MaxMediaDeAvaliadoresNoGrupo_Initialized = true;
				}
				return _MaxMediaDeAvaliadoresNoGrupo;
			}
		}
		[NonSerialized]
		float? _MinMediaDeAvaliadoresNoGrupo;
		[NonSerialized]
		bool MinMediaDeAvaliadoresNoGrupo_Initialized = false;
		/// <summary>
		/// The lowest of those combined per-factor averages.
		/// </summary>
		public float? MinMediaDeAvaliadoresNoGrupo
		{
			get
			{
				if (!MinMediaDeAvaliadoresNoGrupo_Initialized)
				{
					if (MediasDeAvaliadoresEmFatorNoGrupo.Count > 0)
						_MinMediaDeAvaliadoresNoGrupo = MediasDeAvaliadoresEmFatorNoGrupo.Min(kv => kv.Value);
					MinMediaDeAvaliadoresNoGrupo_Initialized = true;
				}
				return _MinMediaDeAvaliadoresNoGrupo;
			}
		}
		[NonSerialized]
		double? _MaiorPontuacaoGrupo;
		[NonSerialized]
		bool MaiorPontuacaoGrupo_Inicializada = false;
		/// <summary>
		/// Each evaluated participation with at least one entry gets the sum of Score over its
		/// CommitedEvaluator entries, and the group maximum of those sums is cached. Sum gives 0
		/// when there are no matching entries, so a participant with only third-party entries still
		/// counts, with 0. For example, A with scores 2 and 3 and B with 4 give 5.
		/// </summary>
		public double? MaiorPontuacaoGrupo
		{
			get
			{
				if (!MaiorPontuacaoGrupo_Inicializada)
				{	

					IEnumerable<KeyValuePair<string, float?>> pontuacoesAvaliados = from k in Participations
							where k.IsEvaluated && k.AVFFRNTUseDatas.Count > 0
							select new KeyValuePair<string, float?>(k.Id, k.AVFFRNTUseDatas.Where(x
									=> x.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator).Sum(x => x.Score));
					if (pontuacoesAvaliados.Count() > 0)
					{
				
						this._MaiorPontuacaoGrupo = pontuacoesAvaliados.Max(k => k.Value);	
					}

					MaiorPontuacaoGrupo_Inicializada = true;
				}
				return _MaiorPontuacaoGrupo;
			}
		}

		[NonSerialized]
		double? _MenorPontuacaoGrupo;
		[NonSerialized]
		bool MenorPontuacaoGrupo_Inicializada = false;
		/// <summary>
		/// Computes the same sums as MaiorPontuacaoGrupo and keeps the smallest. Because of the 0
		/// sum above, a participant holding only third-party entries pulls the minimum down to 0.
		/// </summary>
		public double? MenorPontuacaoGrupo
		{
			get
			{
				if (!MenorPontuacaoGrupo_Inicializada)
				{	

					IEnumerable<KeyValuePair<string, float?>> pontuacoesAvaliados = from k in Participations
							where k.IsEvaluated && k.AVFFRNTUseDatas.Count > 0
							select new KeyValuePair<string, float?>(k.Id, k.AVFFRNTUseDatas.Where(x
									=> x.EvaluatorType == (int)AVFFRNTUseData.EvaluatorTypes.CommitedEvaluator).Sum(x => x.Score));
					if (pontuacoesAvaliados.Count() > 0)
					{

						this._MenorPontuacaoGrupo = pontuacoesAvaliados.Min(k => k.Value);	

					}

					MenorPontuacaoGrupo_Inicializada = true;
				}
				return _MenorPontuacaoGrupo;
			}
		}
		[NonSerialized]
		List<string> _IdsMenoresAvaliadosNoGrupo;
		/// <summary>
		/// The ids of evaluated participations whose PontuacaoDeAvaliadoNoGrupo equals
		/// MenorPontuacaoGrupo, so ties give several ids. When there is no minimum, the empty list
		/// is cached and also returned on later reads.
		/// </summary>
		public List<string> IdsMenoresAvaliadosNoGrupo
		{
			get
			{
				if (_IdsMenoresAvaliadosNoGrupo == null)
				{
					_IdsMenoresAvaliadosNoGrupo = new List<string>();
					if (!MenorPontuacaoGrupo.HasValue)
					{
						return _IdsMenoresAvaliadosNoGrupo;
					}

					_IdsMenoresAvaliadosNoGrupo.AddRange((from p in Participations where p.IsEvaluated && (p.PontuacaoDeAvaliadoNoGrupo == MenorPontuacaoGrupo) select p.Id).ToList());
				}
				return _IdsMenoresAvaliadosNoGrupo;
			}
		}

		[NonSerialized]
		List<string> _IdsMaioresAvaliadosNoGrupo;
		/// <summary>
		/// Same as IdsMenoresAvaliadosNoGrupo, but compared against MaiorPontuacaoGrupo.
		/// </summary>
		public List<string> IdsMaioresAvaliadosNoGrupo
		{
			get
			{
				if (_IdsMaioresAvaliadosNoGrupo == null)
				{
					_IdsMaioresAvaliadosNoGrupo = new List<string>();
					if (!MaiorPontuacaoGrupo.HasValue)
					{
						return _IdsMaioresAvaliadosNoGrupo;
					}

					_IdsMaioresAvaliadosNoGrupo.AddRange((from p in Participations where p.IsEvaluated && (p.PontuacaoDeAvaliadoNoGrupo == MaiorPontuacaoGrupo) select p.Id).ToList());
				}
				return _IdsMaioresAvaliadosNoGrupo;
			}
		}
	}
}
