/*
 * Declares the data-access contract used by the business layer. It has per-entity Fetch, Insert,
 * Update and Delete members, batch forms that take arrays, queries that assemble report and chart
 * data, and schema and existence checks. Reads return the *Data types, and most writes take the
 * business objects from BusinessPA.BusObjects. The interface holds no state of its own, so
 * connection handling, transactions and what happens on missing rows are left to each
 * implementation.
 */
using System;
using BusinessPA.BusObjects;
using CLInterfaces.EvaluationObjectModel;
using MineRex.DataImporter;

namespace BusinessPA.DAL {
    /// <summary>
    /// Because it extends IDisposable, callers own each instance they obtain and should release it
    /// through Dispose or a using block.
    /// </summary>
    public interface IDALPA : IDisposable {

        /// <summary>
        /// Takes no key, so callers get a single SettingsData with no way to choose among several
        /// rows.
        /// </summary>
        SettingsData Fetch_Settings();

        /// <summary>
        /// Writes take the Settings business object, while Fetch_Settings returns SettingsData; the
        /// other entities below follow the same split.
        /// </summary>
        void Update_Settings(Settings obj);

        void Insert_Settings(Settings obj);

        AVFData Fetch_AVF(string AVFId);

        EvalGroupData Fetch_EvalGroup(string objId);

        ParticipationData Fetch_Participation(string objId);

        AVFFRData Fetch_AVFFR(string AVFFRId);

        /// <summary>
        /// Like Fetch_Settings and Fetch_Registration, this takes no identifier.
        /// </summary>
        CompanyInfoData Fetch_CompanyInfo();

        SCHAData Fetch_SCHA(string SCHAId);

        EVALData Fetch_EVAL(string ideval);

        AVFInfoData Fetch_AVFInfo(string AVFId);

        RegistrationData Fetch_Registration();

        SCHARegistrationData Fetch_SCHARegistration(string IdReg);

        UserData Fetch_User(string UserId);

        USERGROUPData Fetch_USERGROUP(string GroupId);

        UnidadeAdministrativaData Fetch_UnidadeAdministrativa(string Id);

        /// <summary>
        /// Exposes the connection string to callers that work outside the typed members of this
        /// interface.
        /// </summary>
        string GetConnectionString();

        /// <summary>
        /// Takes two string ids and no business object, so the data involved is located by id
        /// alone.
        /// </summary>
        void InsertEvalRelatedObjects(string IdImportedFrom, string NewEvalId);

        void InsertSchaRelatedObjects(SCHA scha);

        void Insert_AVF(AVF obj);

        void Insert_UnidadeAdministrativa(UnidadeAdministrativa obj);

        void Insert_AVFFR(AVFFR obj);

        void Insert_AVFFRNT(AVFFRNT obj);

        void Insert_AVFFRNTUse(AVFFRNTUse obj);

        void Insert_CompanyInfo(CompanyInfo obj);

        void Insert_Registration(Registration reg);

        void Insert_SCHARegistration(SCHARegistration reg);

        void Insert_SCHA(SCHA obj);

        void Insert_User(User user);

        void Insert_Permission(Permission obj);

        void Insert_Participation(Participation obj);

        void Insert_NonUserParticipant(NonUserParticipant obj);

        void Insert_USERGROUP(USERGROUP obj);

        void Insert_UserXGroup(UserXGroup obj);

        void Insert_DISCAVF(DISCAVF obj);

        void Insert_DeniedAVF(DeniedAVF obj);

        void Insert_DISCAVFEX(DISCAVFEX obj);

        void Insert_EVAL(EVAL obj);

        void Insert_EvalGroup(EvalGroup obj);

        /// <summary>
        /// Unlike the other inserts, this takes an EvalGroupData rather than an EvalGroup business
        /// object.
        /// </summary>
        void Insert_EvalGroupData(EvalGroupData data);

        void Insert_RefAVF(RefAVF obj);

        void Update_AVF(AVF obj);

        void Update_UnidadeAdministrativa(UnidadeAdministrativa obj);

        void Update_AVFFR(AVFFR obj);

        void Update_AVFFRNT(AVFFRNT obj);

        void Update_AVFFRNTUse(AVFFRNTUse obj);

        void Update_CompanyInfo(CompanyInfo obj);

        void Update_DeniedAVF(DeniedAVF obj);

        void Update_Registration(Registration reg);

        void Update_SCHARegistration(SCHARegistration reg);

        void Update_SCHA(SCHA obj);

        void Update_EVAL(EVAL obj);

        void Update_User(User obj);

        /// <summary>
        /// The Update_Multiple* members accept whole arrays so that callers can pass a batch in one
        /// call instead of looping over the single-object updates.
        /// </summary>
        void Update_MultipleUserXGroups(UserXGroup[] usersxgroups);

        void Update_MultipleEvalGroups(EvalGroup[] groups);

        void Update_MultipleParticipations(Participation[] participations);

        void Update_MultipleUsers(User[] objs);

        void Update_MultipleUnidadesAdministrativas(UnidadeAdministrativa[] objs);

        void Update_MultipleAVFFRNTUses(AVFFRNTUse[] notas);

        void Update_USERGROUP(USERGROUP obj);

        void Update_Permission(Permission obj);

        void Update_DISCAVF(DISCAVF obj);

        void Update_DISCAVFEX(DISCAVFEX obj);

        void Update_EvalGroup(EvalGroup obj);

        void Update_Participation(Participation obj);

        void Update_NonUserParticipant(NonUserParticipant obj);

        void Update_MultipleUSERGROUPs(USERGROUP[] usergroups);

        /// <summary>
        /// Delete_AVF, Delete_DISCAVF, Delete_DISCAVFEX and Delete_EvalGroup take objects, while
        /// most other deletes take only an id string.
        /// </summary>
        void Delete_AVF(AVF obj);

        void Delete_UnidadeAdministrativa(string objId);

        void Delete_MultipleUnidadesAdministrativas(string[] objIds);

        void Delete_MultipleUsers(string[] objIds);

        /// <summary>
        /// Besides the ids, it takes an evaluation id, so the delete is tied to one evaluation.
        /// </summary>
        void Delete_MultipleNonUsers(string[] objIds, string removeFromThisEvalId);

        void Delete_NonUserParticipations(string nonUserId, string evalId);

        void Delete_AVFFR(string AVFFRId);

        void Delete_AVFFRNT(string AVFFRNTId);

        void Delete_AVFFRNTUse(string AVFFRNTUSEId);

        /// <summary>
        /// Takes no argument, which matches Fetch_Registration reading a single registration.
        /// </summary>
        void Delete_Registration();

        void Delete_SCHA(string SCHAId);

        void Delete_EVAL(string EVALId);

        void Delete_SCHARegistration(string IdReg);

        void Delete_User(string UserId);

        void Delete_Permission(string permId);

        void Delete_USERGROUP(string groupId);

        void Delete_UserXGroup(string objId);

        void Delete_DISCAVF(DISCAVF obj);

        void Delete_DISCAVFEX(DISCAVFEX obj);

        void Delete_EvalGroup(EvalGroup obj);

        void Delete_OldSchaRelatedDataForEval(string EvalId);

        void Delete_RefAVF(string objId);

        /// <summary>
        /// The Boolean has the same name as the one on GetDeniedAVFInfos, so callers should pass
        /// the same value when reading and deleting the same kind of record.
        /// </summary>
        void Delete_DeniedAVF(String objId, Boolean EvalGroupDenied);

        void Delete_Participation(string objId);

        void Delete_NonUserParticipant(String objId);

        void Delete_MultipleUSERGROUPs(String[] objIds);

        EVALData[] GetEVALS();

        EVALData[] GetMultiEvalInfo();

        EvaluatorsDiscRPData GetEvaluatorsDiscRPData(String EvalId);

        UserData GetDefaultUserIfNeeded();

        /// <summary>
        /// Callers supply an EVALData array they already hold, for example one returned by
        /// GetEVALS, alongside the evaluation and user ids.
        /// </summary>
        EvalComparisonChartData GetEvalComparisonChartData(String EvalId, String UserId, EVALData[] Data);

        EvaluatedAVGRPData GetEvaluatedAVGRPData(String EvalId, String UserId);

        EvaluatedAVGChartData GetEvaluatedAVGChartData(String EvalId, String UserId);

        /// <summary>
        /// The group array is the return value, and the related AVFFRNTUseData array comes back
        /// through the out parameter, so callers get both from one call.
        /// </summary>
        EvalGroupData[] GetEvalGroupsForEvaluatedAVGChart(String EvalId, String UserId, out AVFFRNTUseData[] Notas);

        EvalGroupData[] GetEvalGroupsForEvaluatedAVGRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas);

        DiscRPData GetDiscRPData(String EvalId);

        NotesRPData GetNotesRPData(String EvalId, String UserId);

        EvalGroupData[] GetEvalGroupsForNotesRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas);

        WarningsRPData GetWarningsRPData(String EvalId, String UserId);

        EvalGroupData[] GetEvalGroupsForWarningsRP(string EvalId, string UserId, out AVFFRNTUseData[] Notas);

        UnidadeAdministrativaData GetUnidadeAdministrativaRaiz();

        EVALData[] GetEvaluationsForUser(String UserId);

        /// <summary>
        /// If UserId is omitted it defaults to the empty string;
        /// GetEvaluationCountForEvaluatorReport has the same default, so a list and its count are
        /// requested the same way.
        /// </summary>
        EVALData[] GetEvaluationsForEvaluatorReport(string UserId = "");

        int GetEvaluationCountForEvaluatorReport(string UserId = "");

        /// <summary>
        /// AllowAutoEval is passed through as a flag, and the uses array is returned through the
        /// out parameter, as in the other GetEvalGroupsFor* members.
        /// </summary>
        EvalGroupData[] GetEvalGroupsDataForEvaluation(string UserId, String EvalId, bool AllowAutoEval, out AVFFRNTUseData[] AVFFRNTUses);

        /// <summary>
        /// onlyActive defaults to false, so a caller that omits it does not ask for active-only
        /// filtering.
        /// </summary>
        AVFData[] GetAVFS(String SchaId, Boolean onlyActive = false);

        AVFData[] GetAllAVFS();

        AVFInfoData[] GetAVFINFOS(String SchaId);

        DISCAVFData[] GetDISCAVFS(String SchaId);

        DISCAVFEXData[] GetDISCAVFEXS(String SchaId);

        UserData[] GetGROUPUSERS(String GroupId);

        PermissionData[] GetGroupPermissions(String GroupId);

        PermissionData[] GetAllPermissions();

        EvalGroupData[] GetAllEvalGroups(String evalId);

        UserData[] GetAllUSERS();

        UserData[] GetUsersInUA(String UAId);

        /// <summary>
        /// all defaults to false when omitted.
        /// </summary>
        UserXGroupData[] GetUserXGroups(String UserId, Boolean all = false);

        UserXGroupData[] GetUserXGroupsForGroup(String GroupId);

        USERGROUPData[] GetUSERGROUPS(String UserId);

        USERGROUPData[] GetAllGROUPS();

        UnidadeAdministrativaData[] GetColUnidadeAdministrativa(String IdPai);

        AVFFRData[] GetAVFFRS(String AVFId);

        AVFFRNTData[] GetAVFFRNTS(String AVFFRId);

        SCHAData[] GetSCHAS();

        /// <summary>
        /// List is written fully qualified because this file does not import
        /// System.Collections.Generic.
        /// </summary>
        System.Collections.Generic.List<Specification> GetAllSpecification();

        DeniedAVFData[] GetDeniedAVFInfos(string evalGroupId, Boolean EvalGroupDenied);

        /// <summary>
        /// Takes a business object plus a Boolean named insert and returns an SCHAData, so callers
        /// get a data object back from the write.
        /// </summary>
        SCHAData Import_SCHA(SCHA obj, Boolean insert);

        MyIdentityData GetIdentityByLoginId(string LoginId);

        int CountActiveAdminUsers();

        PSWRecoveryInfoData GetPSWRecoveryInfo(string loginId);

        RefAVFData[] GetRefAVFS(string DiscAVFEXId);

        UserData[] GetParticipantEmailsByEvalId(string evalId);

        EvalGroupData[] GetEvalGroups(string EvalId, string ParentGroupId);

        SCHAData GetFullSCHAForEVAL(String SchaId);

        SCHAData GetFullSCHA(String SchaId);

        ParticipationData[] GetParticipations(String EvalGroupId);

        NonUserParticipantData[] GetNonUserParticipants(String EvalId);

        /// <summary>
        /// Returns nothing directly and delivers all three result arrays through out parameters, so
        /// every caller must provide three variables.
        /// </summary>
        void GetEvaluationAppliedData(String EvalId, out DeniedAVFData[] DeniedAVFs, out EvalGroupData[] EvalGroups, out AVFFRNTUseData[] Notes);

        /// <summary>
        /// Table and field names are passed as plain strings, so callers can check for a column
        /// before relying on it.
        /// </summary>
        bool DoesFieldExist(string table, string field);

        void RegisterSCHA(SCHA scha);

        void DeleteSpecification(String SpecificationTitle);

        Specification LoadSpecification(string SpecificationTitle);

        void SaveSpecification(Specification obj);

        /// <summary>
        /// The id is typed object, and both the field name and the table name are passed as
        /// strings, so one member covers any table.
        /// </summary>
        bool ExistsObject(object ObjectId, string FieldnameId, string Tablename);

        void Refresh();

        /// <summary>
        /// Returns an int and also reports a participant count through cParticipants;
        /// VerifyNonRegLimits below has the same shape without the SCHA id.
        /// </summary>
        int VerifyNonRegSCHALimits(string SCHAId, string EVALId, out int cParticipants);

        int VerifyNonRegLimits(string EVALId, out int cParticipants);

        /// <summary>
        /// Takes no argument and returns nothing, so whatever pending work it commits is held
        /// inside the implementing instance.
        /// </summary>
        void CommitTransaction();
    }
}
