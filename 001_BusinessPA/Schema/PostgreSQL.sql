-- Lorsavan Evaluator: tables and columns as the PostgreSQL data layer (DALPostgreSQL and the export from Access) uses them.
-- Ids are 32-digit hex GUIDs made by the program; only "SCHADocId" is made by the database. "Data" columns hold serialized objects.

-- Deleting a schema deletes its row only (Delete_SCHA, also before a replacing import): its factors, phrases, levels
-- and feedback rules go with it by ON DELETE CASCADE.
CREATE TABLE "SCHA" ("Id" varchar(32) PRIMARY KEY, "SCHAName" text, "SCHAType" integer, "Version" integer, "Subversion" integer,
  "CreatorEntityName" text, "SCHADocId" serial, "Data" bytea, "ConcurrencyId" integer);
CREATE TABLE "SCHARegistration" ("Id" varchar(32) PRIMARY KEY, "SCHAId" varchar(32), "Version" integer, "Subversion" integer,
  "RegistrationName" bytea, "RegistrationKey" bytea);
CREATE TABLE "AVF" ("Id" varchar(32) PRIMARY KEY, "SCHAId" varchar(32) REFERENCES "SCHA" ON DELETE CASCADE, "Data" bytea, "Active" boolean, "Description" text, "Meaning" text,
  "ConcurrencyId" integer);
CREATE TABLE "AVFFR" ("Id" varchar(32) PRIMARY KEY, "AVFId" varchar(32) REFERENCES "AVF" ON DELETE CASCADE, "PredefinedNotes" boolean, "Data" bytea, "Active" boolean,
  "ConcurrencyId" integer);
CREATE TABLE "AVFFRNT" ("Id" varchar(32) PRIMARY KEY, "AVFFRId" varchar(32) REFERENCES "AVFFR" ON DELETE CASCADE,
  "NT" real, "Order" smallint, "ConcurrencyId" integer);
CREATE TABLE "AVFMediaContent" ("Id" varchar(32) PRIMARY KEY, "AVFId" varchar(32), "Description" bytea, "ContentType" smallint, "Content" bytea,
  "HAlignment" smallint, "VAlignment" smallint, "Width" real, "Height" real, "Order" integer, "ConcurrencyId" integer);
CREATE TABLE "AVFFRMediaContent" ("Id" varchar(32) PRIMARY KEY, "AVFFRId" varchar(32), "Description" bytea, "ContentType" smallint, "Content" bytea,
  "HAlignment" smallint, "VAlignment" smallint, "Width" real, "Height" real, "Order" integer, "ConcurrencyId" integer);
CREATE TABLE "DISCAVF" ("Id" varchar(32) PRIMARY KEY, "SCHAId" varchar(32) REFERENCES "SCHA" ON DELETE CASCADE, "AVFId" varchar(32), "Data" bytea, "ConcurrencyId" integer);
CREATE TABLE "DISCAVFEX" ("Id" varchar(32) PRIMARY KEY, "SCHAId" varchar(32) REFERENCES "SCHA" ON DELETE CASCADE, "Data" bytea, "ConcurrencyId" integer);
CREATE TABLE "RefAVF" ("Id" varchar(32) PRIMARY KEY, "DISCAVFEXId" varchar(32) REFERENCES "DISCAVFEX" ON DELETE CASCADE, "AVFId" varchar(32));
CREATE TABLE "MultiFBFormula" ();

CREATE TABLE "EVAL" ("Id" varchar(32) PRIMARY KEY, "SCHAId" varchar(32), "Title" text, "Suspended" boolean, "Evtor_Rpts" boolean,
  "AutomaticUpdateSCHAData" boolean, "AllowSelfEvaluation" boolean, "StartDate" timestamp, "EndDate" timestamp,
  "RefStartDate" timestamp, "RefEndDate" timestamp, "Data" bytea, "ConcurrencyId" integer);
CREATE TABLE "EvalGroup" ("Id" varchar(32) PRIMARY KEY, "EvalId" varchar(32), "ParentGroupId" varchar(32), "Title" text, "Description" text,
  "AllowAutoeval" boolean, "Deactivated" boolean, "ConcurrencyId" integer,
  CONSTRAINT "FK_EvalGroup_ParentGroupId_Id" FOREIGN KEY ("ParentGroupId") REFERENCES "EvalGroup" ("Id") MATCH SIMPLE ON UPDATE CASCADE ON DELETE CASCADE);
CREATE TABLE "NonUserParticipant" ("Id" varchar(32) PRIMARY KEY, "EvalId" varchar(32), "CustomerCode" text, "Data" bytea, "ConcurrencyId" integer);
CREATE TABLE "Participation" ("Id" varchar(32) PRIMARY KEY, "EvalGroupId" varchar(32), "NonUserParticipantId" varchar(32),
  "UserParticipantId" varchar(32), "UR" integer, "AE" boolean, "Data" bytea, "ConcurrencyId" integer);
CREATE TABLE "ParticipationAutoevalInAVF" ("Id" varchar(32) PRIMARY KEY, "ParticipationId" varchar(32), "AVFId" varchar(32));
CREATE TABLE "DeniedAVF" ("Id" varchar(32) PRIMARY KEY, "ObjectId" varchar(32), "AVFId" varchar(32), "ConcurrencyId" integer);
CREATE TABLE "DeniedAVFEG" ("Id" varchar(32) PRIMARY KEY, "ObjectId" varchar(32), "AVFId" varchar(32), "ConcurrencyId" integer);
CREATE TABLE "DeniedAVFPT" ("Id" varchar(32) PRIMARY KEY, "ObjectId" varchar(32), "AVFId" varchar(32), "ConcurrencyId" integer);
CREATE TABLE "AVFFRNTUSE" ("Id" varchar(32) PRIMARY KEY, "EvalGroupId" varchar(32), "ParticipationId" varchar(32), "AVFId" varchar(32),
  "AVFFRId" varchar(32), "AVFFRNTId" varchar(32), "EvaluatorId" varchar(32), "EvaluatorCode" text, "EvaluatorName" text,
  "EvaluatorComment" bytea, "EvaluatedId" varchar(32), "EvaluatedCode" text, "EvaluatedName" text, "EvaluationDate" timestamp,
  "NT" real, "Order" smallint, "ConcurrencyId" integer);

CREATE TABLE "UnidadeAdministrativa" ("Id" varchar(32) PRIMARY KEY, "IdPai" varchar(32), "Nome" text, "IsRoot" boolean, "ConcurrencyId" integer,
  CONSTRAINT "FK_UnidadeAdministrativa_IdPai" FOREIGN KEY ("IdPai") REFERENCES "UnidadeAdministrativa" ("Id") MATCH SIMPLE ON UPDATE CASCADE ON DELETE CASCADE);
CREATE TABLE "USER" ("Id" varchar(32) PRIMARY KEY, "LoginId" text, "CustomerCode" text, "Password" integer, "UnidadeAdministrativa" varchar(32),
  "Data" bytea, "ConcurrencyId" integer);
CREATE TABLE "USERGROUP" ("Id" varchar(32) PRIMARY KEY, "Name" text, "Active" boolean, "ConcurrencyId" integer);
CREATE TABLE "USER_X_GROUP" ("Id" varchar(32) PRIMARY KEY, "USERId" varchar(32), "USERGROUPId" varchar(32), "ConcurrencyId" integer);
CREATE TABLE "PG" ("Id" varchar(32) PRIMARY KEY, "GI" varchar(32), "Data" bytea, "ConcurrencyId" integer);

CREATE TABLE "CompanyInfo" ("Company" text, "Document" text, "PersonType" integer, "AddressLine1" text, "AddressLine2" text, "PostalCode" text,
  "City" text, "State" text, "Country" text, "ImageData" bytea, "ConcurrencyId" integer);
CREATE TABLE "REGISTRATION" ("Id" varchar(32) PRIMARY KEY, "RegistrationName" bytea, "RegistrationKey" bytea);
CREATE TABLE "Settings" ("Data" bytea);
CREATE TABLE "SpecImport" ("Id" varchar(32) PRIMARY KEY, "Title" text, "Data" bytea, "ConcurrencyId" integer);

-- The root of the organisational units: the data layers never write IsRoot, the unit tree starts here (its own parent).
INSERT INTO "UnidadeAdministrativa" ("Id", "IdPai", "Nome", "IsRoot", "ConcurrencyId") VALUES ('RAIZ', 'RAIZ', 'Organização', true, 1);
