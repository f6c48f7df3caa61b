using System;
using System.Collections.Generic;

using CLInterfaces.EvaluationObjectModel;
#if !SILVERLIGHT
using BusinessPA.BusObjects;
#endif

namespace BusinessPA.DAL
{
    public interface IOrgFeedbackData : IEvaluationContext
    {
        EVALData Eval { get; }
        AVFData[] AllowedAVFs { get; }
        Dictionary<string, AVFMediaData> AVFMedias { get; }

        AVFMediaData MinMediaDeAvaliadoresPrincNaOrg { get; }
        AVFMediaData MaxMediaDeAvaliadoresPrincNaOrg { get; }
        float? MaxMediaDeAvaliadoresNaOrg { get; }
        float? MinMediaDeAvaliadoresNaOrg { get; }

        Boolean? EFatorDaMinMediaDeAvaliadoresPrincNaOrg(string fator);
        Boolean? EFatorDaMaxMediaDeAvaliadoresPrincNaOrg(string fator);
        
        float? MaxMediaDeAvaliadoresAuxNaOrg { get; }
        float? MinMediaDeAvaliadoresAuxNaOrg { get; }

        float? MediaDeAvaliadoresEmFatorNaOrg(string fator);
        float? MediaDeAvaliadoresPrincEmFatorNaOrg(string fator);
        float? MediaDeAvaliadoresAuxEmFatorNaOrg(string fator);
        float? MediaDeNotasDeAvaliadoresNaOrg { get; }
        float? MediaDeNotasDeAvaliadoresPrincNaOrg { get; }
        float? MediaDeNotasDeAvaliadoresAuxNaOrg { get; }
        int? NumeroDeAvaliadosNaOrg { get; }
        Dictionary<string, float?> MediasDeAvaliadoresEmFatorNaOrg { get; }
        Dictionary<string, float?> MediasDeAvaliadoresAuxEmFatorNaOrg { get; }
    }
}
