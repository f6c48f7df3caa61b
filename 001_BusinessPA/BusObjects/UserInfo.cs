/*
 * UserInfo is a read-only snapshot of a user: Id, name and image bytes. GetUserInfo fetches it by
 * Id through the DataPortal and IDALPA. NewUserInfo(data) instead fills one from a UserData
 * obtained elsewhere. The setters use LoadProperty, so values go in without CSLA's property
 * checks.
 */
using System;
using Csla;
using Csla.Validation;
using BusinessPA.DAL;
using MineRex;

namespace BusinessPA.BusObjects
{
    public class UserInfo : ReadOnlyBase<UserInfo>
    {
        //  Constructor is private, so can't be used by other classes
        private UserInfo() { }
        public static UserInfo NewUserInfo()
        {

            return Csla.DataPortal.Create<UserInfo>();
        }

        public static UserInfo NewUserInfo(UserData data)
        {
            // Creates the object, then copies the given data into it. The data must not be null.
            UserInfo obj = Csla.DataPortal.Create<UserInfo>();
            obj.InitializeFromData(data);
            return obj;
        }

        #region Business and Validation Rules/Methods
        
        public static readonly PropertyInfo<String> IdProperty = RegisterProperty<String>(new PropertyInfo<String>("Id", "Id"));
        [System.ComponentModel.DataObjectField(true, true)]
        public String Id
        {
            get { return GetProperty(IdProperty); }
            // LoadProperty is used because a read-only object has no SetProperty. The value is
            // stored directly.
            set { LoadProperty(IdProperty, value); }
        }

        public static readonly PropertyInfo<byte[]> ImageBytesProperty = RegisterProperty<byte[]>(new PropertyInfo<byte[]>("ImageBytes", "ImageBytes"));
        public byte[] ImageBytes
        {
            get { return GetProperty(ImageBytesProperty); }
            // Holds whatever byte array the data carried, with no copy or check.
            set { LoadProperty(ImageBytesProperty, value); }
        }

        public static readonly PropertyInfo<string> NameProperty = RegisterProperty<string>(new PropertyInfo<string>("Name", "Nome"));
        public string Name
        {
            get { return GetProperty(NameProperty); }
            set { LoadProperty(NameProperty, value); }
        }
        /// <summary>
        /// Use quando temos um data gerado através de outro tipo de busca que não seja GetUser
        /// </summary>
        /// <param name="data"></param>
        public void InitializeFromData(UserData data)
        {
            // Copies exactly three fields from data. A null data throws here.
            this.Id = data.Id;
            this.Name = data.Name;
            this.ImageBytes = data.ImageBytes;
        }

        #endregion

        #region Factory Methods
        public static UserInfo GetUserInfo(String userId)
        {
            // Runs DataPortal_Fetch with the Id wrapped in a SingleCriteria.
            return Csla.DataPortal.Fetch<UserInfo>(new SingleCriteria<UserInfo, String>((userId)));
        }

        protected override void DataPortal_Fetch(object criteria)
        {
            using (IDALPA dataMapper = DALManager.GetDAL())
            {
                // The criteria must be a SingleCriteria<UserInfo, string>, or the cast yields null
                // and Value throws.
                string userId = (criteria as SingleCriteria<UserInfo, string>).Value;
                var data = dataMapper.Fetch_User(userId);
                // Commits before checking the result. An unknown Id ends in an InfoException
                // naming that Id.
                dataMapper.CommitTransaction();
                if (data == null)
                {
                    throw new InfoException("Não foi possível encontrar os dados do usuário com identificação:'"+userId+"'.");
                }
                this.InitializeFromData(data);
            }

        }
        #endregion
    }
}
