/*
 * A serializable record of an evaluation participant who is not a user, tied to an evaluation by
 * EvalId, with raw image bytes and a concurrency counter.
 */
using System;

namespace BusinessPA.DAL
{
    [Serializable]
    public class NonUserParticipantData
    {
        public string Id;
        public string EvalId; 
        public string CustomerCode; 
        public string Name;
        public string Description; 
        public byte[] ImageBytes;
        public int ConcurrencyId;
    }
}
