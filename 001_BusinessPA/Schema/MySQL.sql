-- Lorsavan Evaluator: tables and columns as the MySQL data layer (DALMySQL) uses them, for MySQL or MariaDB.
-- The server must run with lower_case_table_names=1 (as on Windows): the SQL writes some table names in two cases (AVFFRNTUse, Eval).
-- Ids are 32-digit hex GUIDs made by the program; only SCHADocId is made by the database. `Data` columns hold serialized objects.

-- Deleting a schema deletes its row only (Delete_SCHA, also before a replacing import): its factors, phrases, levels
-- and feedback rules go with it by ON DELETE CASCADE.
CREATE TABLE SCHA (Id VARCHAR(32) PRIMARY KEY, SCHAName VARCHAR(255), SCHAType INT, Version INT, Subversion INT,
  CreatorEntityName VARCHAR(255), SCHADocId INT AUTO_INCREMENT UNIQUE, `Data` LONGBLOB, ConcurrencyId INT);
CREATE TABLE SCHARegistration (Id VARCHAR(32) PRIMARY KEY, SCHAId VARCHAR(32), Version INT, Subversion INT,
  RegistrationName LONGBLOB, RegistrationKey LONGBLOB);
CREATE TABLE AVF (Id VARCHAR(32) PRIMARY KEY, SCHAId VARCHAR(32), `Data` LONGBLOB, Active BOOLEAN, Description VARCHAR(255), Meaning VARCHAR(255),
  ConcurrencyId INT, FOREIGN KEY (SCHAId) REFERENCES SCHA (Id) ON DELETE CASCADE);
CREATE TABLE AVFFR (Id VARCHAR(32) PRIMARY KEY, AVFId VARCHAR(32), `Data` LONGBLOB, ConcurrencyId INT,
  FOREIGN KEY (AVFId) REFERENCES AVF (Id) ON DELETE CASCADE);
CREATE TABLE AVFFRNT (Id VARCHAR(32) PRIMARY KEY, AVFFRId VARCHAR(32), NT FLOAT, `Order` SMALLINT, ConcurrencyId INT,
  FOREIGN KEY (AVFFRId) REFERENCES AVFFR (Id) ON DELETE CASCADE);
CREATE TABLE DISCAVF (Id VARCHAR(32) PRIMARY KEY, SCHAId VARCHAR(32), AVFId VARCHAR(32), `Data` LONGBLOB, ConcurrencyId INT,
  FOREIGN KEY (SCHAId) REFERENCES SCHA (Id) ON DELETE CASCADE);
CREATE TABLE DISCAVFEX (Id VARCHAR(32) PRIMARY KEY, SCHAId VARCHAR(32), `Data` LONGBLOB, ConcurrencyId INT,
  FOREIGN KEY (SCHAId) REFERENCES SCHA (Id) ON DELETE CASCADE);
CREATE TABLE RefAVF (Id VARCHAR(32) PRIMARY KEY, DISCAVFEXId VARCHAR(32), AVFId VARCHAR(32),
  FOREIGN KEY (DISCAVFEXId) REFERENCES DISCAVFEX (Id) ON DELETE CASCADE);

CREATE TABLE EVAL (Id VARCHAR(32) PRIMARY KEY, SCHAId VARCHAR(32), Title VARCHAR(255), Suspended BOOLEAN, Evtor_Rpts BOOLEAN,
  AutomaticUpdateSCHAData BOOLEAN, AllowSelfEvaluation BOOLEAN, StartDate DATETIME, EndDate DATETIME,
  RefStartDate DATETIME, RefEndDate DATETIME, `Data` LONGBLOB, ConcurrencyId INT);
CREATE TABLE EvalGroup (Id VARCHAR(32) PRIMARY KEY, EvalId VARCHAR(32), ParentGroupId VARCHAR(32), Title VARCHAR(255), Description VARCHAR(255),
  AllowAutoeval BOOLEAN, ConcurrencyId INT, FOREIGN KEY (ParentGroupId) REFERENCES EvalGroup (Id) ON DELETE CASCADE);
CREATE TABLE NonUserParticipant (Id VARCHAR(32) PRIMARY KEY, EvalId VARCHAR(32), CustomerCode VARCHAR(255), `Data` LONGBLOB, ConcurrencyId INT);
CREATE TABLE Participation (Id VARCHAR(32) PRIMARY KEY, EvalGroupId VARCHAR(32), NonUserParticipantId VARCHAR(32),
  UserParticipantId VARCHAR(32), UR INT, AE BOOLEAN, `Data` LONGBLOB, ConcurrencyId INT);
CREATE TABLE DeniedAVF (Id VARCHAR(32) PRIMARY KEY, ObjectId VARCHAR(32), AVFId VARCHAR(32), ConcurrencyId INT);
CREATE TABLE DeniedAVFEG (Id VARCHAR(32) PRIMARY KEY, ObjectId VARCHAR(32), AVFId VARCHAR(32), ConcurrencyId INT);
CREATE TABLE AVFFRNTUSE (Id VARCHAR(32) PRIMARY KEY, EvalGroupId VARCHAR(32), ParticipationId VARCHAR(32), AVFId VARCHAR(32),
  AVFFRId VARCHAR(32), AVFFRNTId VARCHAR(32), EvaluatorId VARCHAR(32), EvaluatorCode VARCHAR(255), EvaluatorName VARCHAR(255),
  EvaluatorComment LONGBLOB, EvaluatedId VARCHAR(32), EvaluatedCode VARCHAR(255), EvaluatedName VARCHAR(255), EvaluationDate DATETIME,
  NT FLOAT, `Order` SMALLINT, ConcurrencyId INT);

CREATE TABLE UnidadeAdministrativa (Id VARCHAR(32) PRIMARY KEY, IdPai VARCHAR(32), Nome VARCHAR(255), IsRoot BOOLEAN, ConcurrencyId INT);
CREATE TABLE `USER` (Id VARCHAR(32) PRIMARY KEY, LoginId VARCHAR(255), CustomerCode VARCHAR(255), `Password` INT, UnidadeAdministrativa VARCHAR(32),
  `Data` LONGBLOB, ConcurrencyId INT);
CREATE TABLE USERGROUP (Id VARCHAR(32) PRIMARY KEY, `Name` VARCHAR(255), Active BOOLEAN, ConcurrencyId INT);
CREATE TABLE USER_X_GROUP (Id VARCHAR(32) PRIMARY KEY, USERId VARCHAR(32), USERGROUPId VARCHAR(32), ConcurrencyId INT);
CREATE TABLE PG (Id VARCHAR(32) PRIMARY KEY, GI VARCHAR(32), `Data` LONGBLOB, ConcurrencyId INT);

CREATE TABLE CompanyInfo (Company VARCHAR(255), Document VARCHAR(255), PersonType INT, AddressLine1 VARCHAR(255), AddressLine2 VARCHAR(255),
  PostalCode VARCHAR(255), City VARCHAR(255), State VARCHAR(255), Country VARCHAR(255), ImageData LONGBLOB, ConcurrencyId INT);
CREATE TABLE Registration (Id VARCHAR(32) PRIMARY KEY, RegistrationName LONGBLOB, RegistrationKey LONGBLOB);
CREATE TABLE Settings (`Data` LONGBLOB);
CREATE TABLE SpecImport (Id VARCHAR(32) PRIMARY KEY, Title VARCHAR(255), `Data` LONGBLOB, ConcurrencyId INT);

-- The root of the organisational units: the data layers never write IsRoot, the unit tree starts here (its own parent).
INSERT INTO UnidadeAdministrativa (Id, IdPai, Nome, IsRoot, ConcurrencyId) VALUES ('RAIZ', 'RAIZ', 'Organização', true, 1);
