/*
 * Declares the queries an evaluation engine offers: the current context, group and evaluated
 * participation, plus nullable figures under averages, scores, counters and organization-wide
 * headings. Alongside several Min/Max queries sit bool predicates that take a factor string. In
 * this class every query returns null and every predicate returns false, so callers of the float?
 * and int? members must handle null. Execute accepts an ExecuteDelegate as the single entry point
 * for running caller-supplied logic.
 */
using CLInterfaces.EvaluationObjectModel;

namespace CLInterfaces
{
    /// <summary>
    /// Abstract yet with no abstract or virtual members, so a subclass cannot override any query,
    /// only hide it with new, and calls made through an EvaluationEngine reference still run these
    /// bodies.
    /// </summary>
    public abstract class EvaluationEngine
    {
        /// <summary>
        /// Typed as the root of the read-only object model (evaluation, groups, factors, scores);
        /// here it is null, so dereferencing it throws NullReferenceException.
        /// </summary>
        public IEvaluationContext EvaluationContext
        {
            get 
            {
                return null;
            }
        }
        /// <summary>
        /// Same type as the entries of IEvaluationContext.EvaluationGroups; returns null here.
        /// </summary>
        public IEvaluationGroup CurrentEvaluationGroup
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// Typed as IParticipation, the type that carries IsEvaluated and Scores; returns null
        /// here.
        /// </summary>
        public IParticipation CurrentEvaluated
        {
            get
            {
                return null;
            }
        }
        //1 - Médias
        public float? MinMediaDeAvaliadoresPrincNoGrupo
        {
            // This query and MaxMediaDeAvaliadoresPrincNoGrupo are properties and are read without
            // parentheses, while their NaOrg counterparts and most other queries are methods.
            get
            {
                return null;
            }
        }
        /// <summary>
        /// Each EFatorDa predicate takes a factor string alongside the Min/Max query it is named
        /// after; here it returns false for every argument, including null or empty.
        /// </summary>
        public bool EFatorDaMinMediaDeAvaliadoresPrincNoGrupo(string fator)
        {
            return false;
        }
        public float? MaxMediaDeAvaliadoresPrincNoGrupo
        {
            get
            {
                return null;
            }
        }
        public bool EFatorDaMaxMediaDeAvaliadoresPrincNoGrupo(string fator)
        {
            return false;
        }
        public float? MinMediaDeAvaliadoresPrincNaOrg()
        {
            return null;
        }
        public bool EFatorDaMinMediaDeAvaliadoresPrincNaOrg(string fator)
        {
            return false;
        }
        public float? MaxMediaDeAvaliadoresPrincNaOrg()
        {
            return null;
        }
        public bool EFatorDaMaxMediaDeAvaliadoresPrincNaOrg(string fator)
        {
            return false;
        }
        /// <summary>
        /// The factor argument is not read, so the result is null whatever string is passed.
        /// </summary>
        public float? MediaDoAvaliadoEmFatorNoGrupo(string fator)
        {
            return null;
        }
        public float? MaxMediaDoAvaliadoNoGrupo()
        {
            return null;
        }
        public bool EFatorDaMaxMediaDoAvaliadoNoGrupo(string fator)
        {
            return false;
        }
        public float? MinMediaDoAvaliadoNoGrupo()
        {
            return null;
        }
        public float? MediaDeAvaliadoresAuxNoAvaliado()
        {
            return null;
        }
        public float? MediaDeAvaliadoresPrincNoAvaliado()
        {
            return null;
        }
        public bool EFatorDaMinMediaDoAvaliadoNoGrupo(string fator)
        {
            return false;
        }
        //2 - NOTAS
        public float? NotaDeAutoAvalEmFator(string fator)
        {
            return null;
        }
        public float? MinNotaDeAvaliadoresPrincEmFatorNoGrupo(string fator)
        {
            return null;
        }
        public float? MaxNotaDeAvaliadoresPrincEmFatorNoGrupo(string fator)
        {
            return null;
        }
        public float? MinNotaEmAvaliadoNoGrupo()
        {
            return null;
        }
        public bool EFatorDaMinNotaEmAvaliado(string fator)
        {
            return false;
        }
        public float? MaxNotaEmAvaliadoNoGrupo()
        {
            return null;
        }
        public bool EFatorDaMaxNotaEmAvaliado(string fator)
        {
            return false;
        }
        public float? MediaDeAvaliadoresPrincEmFatorNoGrupo(string fator)
        {
            return null;
        }
        public float? MediaDeAvaliadoresPrincEmFatorNaOrg(string fator)
        {
            return null;
        }
        public float? MediaDeNotasDeAvaliadoresPrincNoGrupo()
        {
            return null;
        }
        public float? MediaDeNotasDeAvaliadoresPrincNaOrg()
        {
            return null;
        }
        public float? MinNotaDeAvaliadoresPrincNoGrupo()
        {
            return null;
        }
        public bool EFatorDaMinNotaDeAvaliadoresPrincNoGrupo(string fator)
        {
            return false;
        }
        public float? MaxNotaDeAvaliadoresPrincNoGrupo()
        {
            return null;
        }
        public bool EFatorDaMaxNotaDeAvaliadoresPrincNoGrupo(string fator)
        {
            return false;
        }
        public float? MinNotaDeAutoAval()
        {
            return null;
        }
        public bool EFatorDaMinNotaDeAutoAval(string fator)
        {
            return false;
        }
        public float? MaxNotaDeAutoAval()
        {
            return null;
        }
        public bool EFatorDaMaxNotaDeAutoAval(string fator)
        {
            return false;
        }
        //3 - Contadores
        public int? NumeroDeAvaliadosNoGrupo()
        {
            // Counters return int? rather than float?, and here they yield null rather than 0.
            return null;
        }
        public int? NumeroDeAvaliadoresAuxNoGrupo()
        {
            return null;
        }
        public int? NumeroDeAvaliadoresPrincNoGrupo()
        {
            return null;
        }
        public int? NumeroDeAvaliadosNaOrg()
        {
            return null;
        }
        /// <summary>
        /// Listed before the organization-wide section but returns float? and takes a factor, like
        /// the averages.
        /// </summary>
        public float? MediaDeAvaliadoresAuxEmFatorNoGrupo(string fator)
        {
            return null;
        }
        //4 - Outras - Org
        public float? MediaDeAvaliadoresAuxEmFatorNaOrg(string fator)
        {
            return null;
        }
        public float? MediaDeAvaliadoresEmFatorNoGrupo(string fator)
        {
            return null;
        }
        public float? MediaDeAvaliadoresEmFatorNaOrg(string fator)
        {
            return null;
        }
        public float? MediaDeNotasDeAvaliadoresNoGrupo()
        {
            return null;
        }
        public float? MediaDeNotasDeAvaliadoresAuxNoGrupo()
        {
            return null;
        }
        public float? MediaDeNotasDeAvaliadoresNaOrg()
        {
            return null;
        }
        public float? MaxMediaDeAvaliadoresAuxNoGrupo()
        {
            return null;
        }
        public float? MinMediaDeAvaliadoresAuxNoGrupo()
        {
            return null;
        }
        public float? MinMediaDeAvaliadoresAuxNaOrg()
        {
            return null;
        }
        public float? MaxMediaDeAvaliadoresAuxNaOrg()
        {
            return null;
        }
        public float? MaxMediaDeAvaliadoresNoGrupo()
        {
            return null;
        }
        public float? MinMediaDeAvaliadoresNoGrupo()
        {
            return null;
        }
        public float? MinMediaDeAvaliadoresNaOrg()
        {
            return null;
        }
        public float? MaxMediaDeAvaliadoresNaOrg()
        {
            return null;
        }
        /// <summary>
        /// Returns false without invoking function, so work placed in the delegate does not run
        /// through this method.
        /// </summary>
        public bool Execute(ExecuteDelegate function)
        {
            return false;
        }
    }
    /// <summary>
    /// Takes no arguments and returns bool, so callers capture any state they need in a closure.
    /// </summary>
    public delegate bool ExecuteDelegate();
}
