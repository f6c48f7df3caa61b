/*
 * Holds one company's record for serialization: name, document, person type, image bytes, address
 * and a concurrency value, as public fields and properties with no logic of their own.
 */
using System;

namespace BusinessPA.DAL
{
    [Serializable]
    public class CompanyInfoData
    {
        #region Fields

        /// <summary>
        /// Binary serialization skips this field, so a deserialized copy reads 0 here.
        /// </summary>
        [NonSerialized]
        private int dummyCompanyInfoId;

        public int DummyCompanyInfoId
        {
            get
            {
                return this.dummyCompanyInfoId;
            }
        }
        public string Company { get; set; }

        public string Document;

        /// <summary>
        /// New instances start as Legal unless a caller sets another type.
        /// </summary>
        public BusinessPA.BusObjects.PersonType PersonType = BusinessPA.BusObjects.PersonType.Legal;

        public byte[] ImageData { get; set; }
        public string AddressLine1;

        public string AddressLine2;

        public string PostalCode;
        public string City;
        public string State;

        public string Country;
        public int ConcurrencyId;
        #endregion
    }
}
