#region Utilizacion de NameSpace

using System;

#endregion

namespace BusinessPA.DAL
{
	/// <summary>
	///  Data Acces Object de la clase SCHARegistration
	/// </summary>
	[Serializable()]
	public class SCHARegistrationData
	{
		/// <summary>
		/// Every field of this Serializable type is part of its serialized form, so renaming or
		/// removing one stops earlier serialized data from reading back.
		/// </summary>
		public string Id;
		public string SCHAId;
		public int Version;
		public int Subversion;
		public string RegistrationName;
        /// <summary>
        /// Stays null until assigned; callers must not assume an empty array.
        /// </summary>
        public byte[] RegistrationKey;
	}

    ///<summary>
    /// Data Access object de la clase DeniedAVF
    ///</summary>
    [Serializable()]
    public class DeniedAVFData
    {         
        public bool EvalGroupDenied;
        public string Id;
        public string ObjectId;             // pertenece al objeto que se sumariza: evalGroup o scha                                        
        public string AVFId;
        public string AVFDescription;
        public string AVFMeaning;
        public int ConcurrencyId;
    }

	/// <summary>
	///  Data Acces Object de la clase DISCAVF
	/// </summary>
	[Serializable()]
	public class DISCAVFData
	{
        public string Id;
        public string SCHAId;
        public string Description;
        public AVFInfoData AVF;
        public BusinessPA.BusObjects.SentidoDeDiscordancia DiscDir;
        public float MinPerc;
        public float MaxPerc;
        public string FB;
        public int ConcurrencyId;
	}


	/// <summary>
	///  Data Acces Object de la clase DISCAVFEX
	/// </summary>
	[Serializable()]
	public class DISCAVFEXData
	{
        public string Id;
        public string SCHAId;
        public string Description;
        public string Formula;
        public bool Verified;
        public BusinessPA.BusObjects.FeedbackScope Scope;
        public string FB;
        /// <summary>
        /// Null, not an empty array, until assigned, so check before iterating.
        /// </summary>
        public RefAVFData[] RefAVFs;
        public int ConcurrencyId;
	}

}
