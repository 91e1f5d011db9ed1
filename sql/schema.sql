-- Tables that ReaderUtils reads and writes, columns spelled as its SQL spells them.

-- AgentStatus and AgentStatus2: one row per UtilityName and Module.
CREATE TABLE IF NOT EXISTS utility_status (
	id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	Module VARCHAR(100) NOT NULL,
	UtilityName VARCHAR(100) NOT NULL,
	Status CHAR(1) NOT NULL,
	StatusDetail TEXT NULL,
	StatusTime TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
	NextRunTime DATETIME NULL,
	Version VARCHAR(50) NULL,
	SystemIP VARCHAR(50) NULL,
	SystemName VARCHAR(100) NULL
);

-- SourceTracking: data sources by app, type and custom id.
CREATE TABLE IF NOT EXISTS data_source (
	ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	data_type VARCHAR(50) NOT NULL,
	name VARCHAR(255) NOT NULL,
	short_name VARCHAR(100) NOT NULL,
	app_guid VARCHAR(64) NOT NULL,
	app_name VARCHAR(255) NULL,
	url VARCHAR(1024) NULL,
	customID VARCHAR(255) NULL
);

-- ContentGroups: Flow users, their hubs and who may use which hub.
-- usr_password is "V01;iterations;base64 salt;base64 PBKDF2-SHA1 hash"; a NULL usr_hub marks an administrator.
CREATE TABLE IF NOT EXISTS sr_users (
	ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	usr_username VARCHAR(100) NOT NULL UNIQUE,
	usr_password VARCHAR(255) NOT NULL,
	usr_hub INT NULL
);

CREATE TABLE IF NOT EXISTS sr_users_hub (
	ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	hub_name VARCHAR(100) NOT NULL
);

CREATE TABLE IF NOT EXISTS sr_users_hub_access (
	hubID INT NOT NULL,
	userID INT NOT NULL,
	PRIMARY KEY (hubID, userID)
);

-- MySqlDbHelper.GetConfigValueAsync: settings by key.
CREATE TABLE IF NOT EXISTS smc_preferences (
	KeyName VARCHAR(100) NOT NULL PRIMARY KEY,
	KeyValue TEXT NULL
);
