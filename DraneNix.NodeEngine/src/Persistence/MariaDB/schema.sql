-- The directory's tables, as the MariaDB repositories read and write them. Ids of users and groups
-- are BINARY(16) in the byte order GuidBinary writes; agent ids are the agents' own strings.
-- The repositories delete only a user's, group's or category's own row; the foreign keys below
-- remove the link rows that name it.

CREATE TABLE AgentCategory (
    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Name VARCHAR(255) NOT NULL,
    Description TEXT NULL,
    ParentId BIGINT NULL,
    MaxAgents BIGINT NULL,
    MinimalOsVersion VARCHAR(255) NULL
);

CREATE TABLE AgentCategoryAgent (
    CategoryId BIGINT NOT NULL,
    AgentId VARCHAR(255) NOT NULL,
    PRIMARY KEY (CategoryId, AgentId),
    FOREIGN KEY (CategoryId) REFERENCES AgentCategory (Id) ON DELETE CASCADE
);

CREATE TABLE Groups (
    Id BINARY(16) NOT NULL PRIMARY KEY,
    Name VARCHAR(255) NULL,
    DisplayName VARCHAR(255) NULL,
    DistinguishedName VARCHAR(1024) NULL,
    SamAccountName VARCHAR(255) NULL,
    UserPrincipalName VARCHAR(255) NULL,
    Description TEXT NULL,
    StructuralObjectClass VARCHAR(255) NULL,
    Sid VARCHAR(255) NULL,
    MaxUsers BIGINT NULL,
    MaxAgents BIGINT NULL,
    CategoryId BINARY(16) NULL
);

CREATE TABLE GroupHierarchy (
    ParentGroupId BINARY(16) NOT NULL,
    ChildGroupId BINARY(16) NOT NULL,
    PRIMARY KEY (ParentGroupId, ChildGroupId),
    FOREIGN KEY (ParentGroupId) REFERENCES Groups (Id) ON DELETE CASCADE,
    FOREIGN KEY (ChildGroupId) REFERENCES Groups (Id) ON DELETE CASCADE
);

CREATE TABLE Users (
    Id BINARY(16) NOT NULL PRIMARY KEY,
    Name VARCHAR(255) NOT NULL,
    SamAccountName VARCHAR(255) NULL,
    AccountType TINYINT UNSIGNED NOT NULL,
    IsEnabled BOOLEAN NOT NULL,
    IsLocked BOOLEAN NOT NULL,
    AccountExpirationDate DATETIME NULL,
    LastLogon DATETIME NULL,
    PasswordLastSet DATETIME NULL,
    DisplayName VARCHAR(255) NULL,
    Description TEXT NULL,
    GivenName VARCHAR(255) NULL,
    MiddleName VARCHAR(255) NULL,
    Surname VARCHAR(255) NULL,
    Email VARCHAR(255) NULL,
    TelephoneNumber VARCHAR(64) NULL,
    HomeDirectory VARCHAR(1024) NULL,
    ScriptPath VARCHAR(1024) NULL,
    EmployeeId VARCHAR(255) NULL,
    MaxAgents BIGINT NULL,
    MaxPolicies BIGINT NULL,
    DeletedAt DATETIME NULL
);

CREATE TABLE UserGroups (
    UserId BINARY(16) NOT NULL,
    GroupId BINARY(16) NOT NULL,
    PRIMARY KEY (UserId, GroupId),
    FOREIGN KEY (UserId) REFERENCES Users (Id) ON DELETE CASCADE,
    FOREIGN KEY (GroupId) REFERENCES Groups (Id) ON DELETE CASCADE
);

CREATE TABLE AgentGroups (
    AgentId VARCHAR(255) NOT NULL,
    GroupId BINARY(16) NOT NULL,
    PRIMARY KEY (AgentId, GroupId),
    FOREIGN KEY (GroupId) REFERENCES Groups (Id) ON DELETE CASCADE
);

CREATE TABLE AgentUsers (
    AgentId VARCHAR(255) NOT NULL,
    UserId BINARY(16) NOT NULL,
    Sid VARCHAR(255) NULL,
    PRIMARY KEY (AgentId, UserId),
    FOREIGN KEY (UserId) REFERENCES Users (Id) ON DELETE CASCADE
);
