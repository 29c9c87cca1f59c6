-- The queue's jobs, the documents their contents are, and the hot folders that feed them.
-- Times are stored as Microsoft.Data.Sqlite writes a DateTime (text that sorts as it compares).

CREATE TABLE "HotFolders" (
    "Id" INTEGER PRIMARY KEY,
    "Path" TEXT NOT NULL UNIQUE,
    "Enabled" INTEGER NOT NULL DEFAULT 1,
    "OutputPlacement" TEXT NOT NULL DEFAULT 'Global',
    "OutputFolder" TEXT,
    "OutputNamePattern" TEXT,
    "AfterSuccess" TEXT NOT NULL DEFAULT 'Keep',
    "BlankSeparators" INTEGER NOT NULL DEFAULT 0
);

-- A file a hot folder has seen, by name, length and last write time: the same name with another
-- length or time is a new file.
CREATE TABLE "HotFolderFiles" (
    "HotFolderId" INTEGER NOT NULL REFERENCES "HotFolders"("Id") ON DELETE CASCADE,
    "FileName" TEXT NOT NULL,
    "Length" INTEGER NOT NULL,
    "LastWriteUtc" TEXT NOT NULL,
    PRIMARY KEY ("HotFolderId", "FileName", "Length", "LastWriteUtc")
);

CREATE TABLE "Jobs" (
    "Id" INTEGER PRIMARY KEY,
    "Path" TEXT NOT NULL,
    "FileName" TEXT NOT NULL,
    "Priority" INTEGER NOT NULL DEFAULT 0,
    "State" TEXT NOT NULL,
    "EnqueuedUtc" TEXT NOT NULL,
    "StartedUtc" TEXT,
    "FinishedUtc" TEXT,
    "ContentHash" TEXT,
    "PageCount" INTEGER,
    "PagesDone" INTEGER NOT NULL DEFAULT 0,
    "OutputPath" TEXT,
    "FailureReason" TEXT,
    "OutputWrittenUtc" TEXT,
    "OutputWatermarked" INTEGER,
    "OutputLength" INTEGER,
    "OutputLastWriteUtc" TEXT,
    "TextPath" TEXT,
    "TextLength" INTEGER,
    "TextLastWriteUtc" TEXT,
    "OriginalSigned" INTEGER NOT NULL DEFAULT 0,
    "OutputNotPdfA" INTEGER NOT NULL DEFAULT 0,
    "OutputFilingRisks" INTEGER NOT NULL DEFAULT 0,
    "Origin" TEXT,
    "OriginalLength" INTEGER,
    "OutputPages" TEXT,
    "OutputEncoding" TEXT,
    "ShrinkSizes" TEXT,
    "CommandLine" INTEGER NOT NULL DEFAULT 0,
    "HotFolderId" INTEGER REFERENCES "HotFolders"("Id") ON DELETE SET NULL
);

CREATE INDEX "Jobs_State" ON "Jobs"("State", "Priority", "EnqueuedUtc");
CREATE INDEX "Jobs_Path" ON "Jobs"("Path");
CREATE INDEX "Jobs_ContentHash" ON "Jobs"("ContentHash");
CREATE INDEX "Jobs_HotFolderId" ON "Jobs"("HotFolderId");

-- The exports a job is filed in besides its PDF, one row per format.
CREATE TABLE "JobExports" (
    "JobId" INTEGER NOT NULL REFERENCES "Jobs"("Id") ON DELETE CASCADE,
    "Format" TEXT NOT NULL,
    "State" TEXT NOT NULL,
    "Path" TEXT,
    "Length" INTEGER,
    "LastWriteUtc" TEXT,
    "Message" TEXT,
    PRIMARY KEY ("JobId", "Format")
);

CREATE INDEX "JobExports_State" ON "JobExports"("State");

-- A document is its content: every job of the same bytes shares its pages and reviews.
CREATE TABLE "Documents" (
    "Hash" TEXT NOT NULL PRIMARY KEY,
    "PageCount" INTEGER NOT NULL,
    "ReviewedUtc" TEXT
);

CREATE TABLE "Pages" (
    "ContentHash" TEXT NOT NULL REFERENCES "Documents"("Hash") ON DELETE CASCADE,
    "Number" INTEGER NOT NULL,
    "Layout" TEXT NOT NULL,
    "Source" TEXT NOT NULL,
    PRIMARY KEY ("ContentHash", "Number")
);

-- The file each page of a combined document came from.
CREATE TABLE "PageOrigins" (
    "ContentHash" TEXT NOT NULL REFERENCES "Documents"("Hash") ON DELETE CASCADE,
    "Number" INTEGER NOT NULL,
    "FileName" TEXT NOT NULL,
    PRIMARY KEY ("ContentHash", "Number")
);

CREATE TABLE "Reviews" (
    "ContentHash" TEXT NOT NULL REFERENCES "Documents"("Hash") ON DELETE CASCADE,
    "Page" INTEGER NOT NULL,
    "Ordinal" INTEGER NOT NULL,
    "FinalText" TEXT NOT NULL,
    PRIMARY KEY ("ContentHash", "Page", "Ordinal")
);

-- Pages counted against a trial licence, once per content; kept when the document is forgotten.
CREATE TABLE "TrialPages" (
    "LicenseId" TEXT NOT NULL,
    "ContentHash" TEXT NOT NULL,
    "Pages" INTEGER NOT NULL,
    PRIMARY KEY ("LicenseId", "ContentHash")
);
