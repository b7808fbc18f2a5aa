-- Stands in for the VALRARIX cloud's database (MySQL/MariaDB): the tables, procedures and
-- functions that VALRARIX Server (010), Client (023) and their helpers CALL and SELECT through
-- CloudSql, written from the parameters and result columns the callers use.
-- Dates are .NET UTC ticks (BIGINT). "Site key" = SHA-512 of the password-derived key (HashKey);
-- "weak key" = SHA-512 of the site's own key (WeakHashKey). Success codes: 1 ok, -2 bad
-- credentials, others as noted. No licence is ever granted: ObtainClientLicence and the licence
-- part of RegisterBear always refuse.
-- Loaded by start.sh into a fresh database; not meant for a real server.

SET NAMES utf8mb4;

CREATE TABLE `Site` (
	`SiteID` VARCHAR(20) NOT NULL PRIMARY KEY,
	`HashKey` VARBINARY(64) NOT NULL,
	`WeakHashKey` VARBINARY(64) NOT NULL,
	`PasswordKey` VARBINARY(255) NOT NULL,
	`RSAKey` VARBINARY(512) NULL,
	`Details` BLOB NULL,
	`CreatedByDevice` VARBINARY(256) NULL,
	`DateCreated` BIGINT NOT NULL,
	`PendingDeactivationDate` BIGINT NULL,
	`PendingDeactivationReason` VARCHAR(255) NULL
) ENGINE=InnoDB;

-- Program is 'valrarix-client' or 'valrarix-server'. UserID is a client's serial number,
-- shown as "XXXX-XXXX".
CREATE TABLE `Device` (
	`DeviceID` VARBINARY(256) NOT NULL,
	`Program` VARCHAR(15) NOT NULL,
	`SiteID` VARCHAR(20) NOT NULL,
	`UserID` BINARY(4) NULL UNIQUE,
	`NickName` VARBINARY(64) NULL,
	`DateRegistered` BIGINT NOT NULL,
	`LastSync` BIGINT NULL,
	`DateSignedOut` BIGINT NULL,
	PRIMARY KEY (`DeviceID`, `Program`),
	CONSTRAINT `FK_Device_Site` FOREIGN KEY (`SiteID`) REFERENCES `Site` (`SiteID`) ON DELETE CASCADE
) ENGINE=InnoDB;

-- Settings: State 0 weak (the device's value wins), 1 firm (the cloud's value is taken once),
-- 2 or more locked (only the cloud changes it). A setting of an unregistered device fails on
-- its FK_...Settings_Device constraint, which the programs read as "device not registered".
CREATE TABLE `SmallSettings` (
	`DeviceID` VARBINARY(256) NOT NULL,
	`Program` VARCHAR(15) NOT NULL,
	`UserSID` VARBINARY(64) NOT NULL,
	`Setting` VARCHAR(25) NOT NULL,
	`State` TINYINT UNSIGNED NOT NULL DEFAULT 0,
	`Value` TINYINT UNSIGNED NULL,
	PRIMARY KEY (`DeviceID`, `Program`, `UserSID`, `Setting`),
	CONSTRAINT `FK_SmallSettings_Device` FOREIGN KEY (`DeviceID`, `Program`) REFERENCES `Device` (`DeviceID`, `Program`) ON UPDATE CASCADE ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE `EncryptedSettings` (
	`DeviceID` VARBINARY(256) NOT NULL,
	`Program` VARCHAR(15) NOT NULL,
	`UserSID` VARBINARY(64) NOT NULL,
	`Setting` VARCHAR(25) NOT NULL,
	`State` TINYINT UNSIGNED NOT NULL DEFAULT 0,
	`Value` BLOB NULL,
	PRIMARY KEY (`DeviceID`, `Program`, `UserSID`, `Setting`),
	CONSTRAINT `FK_EncryptedSettings_Device` FOREIGN KEY (`DeviceID`, `Program`) REFERENCES `Device` (`DeviceID`, `Program`) ON UPDATE CASCADE ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE `SmallDeviceSettings` (
	`DeviceID` VARBINARY(256) NOT NULL,
	`Program` VARCHAR(15) NOT NULL,
	`Setting` VARCHAR(25) NOT NULL,
	`State` TINYINT UNSIGNED NOT NULL DEFAULT 0,
	`Value` TINYINT UNSIGNED NULL,
	PRIMARY KEY (`DeviceID`, `Program`, `Setting`),
	CONSTRAINT `FK_SmallDeviceSettings_Device` FOREIGN KEY (`DeviceID`, `Program`) REFERENCES `Device` (`DeviceID`, `Program`) ON UPDATE CASCADE ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE `EncryptedDeviceSettings` (
	`DeviceID` VARBINARY(256) NOT NULL,
	`Program` VARCHAR(15) NOT NULL,
	`Setting` VARCHAR(25) NOT NULL,
	`State` TINYINT UNSIGNED NOT NULL DEFAULT 0,
	`Value` BLOB NULL,
	PRIMARY KEY (`DeviceID`, `Program`, `Setting`),
	CONSTRAINT `FK_EncryptedDeviceSettings_Device` FOREIGN KEY (`DeviceID`, `Program`) REFERENCES `Device` (`DeviceID`, `Program`) ON UPDATE CASCADE ON DELETE CASCADE
) ENGINE=InnoDB;

-- Details are encrypted with the site's key by the programs; the cloud never reads them.
CREATE TABLE `Patient` (
	`ID` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	`SiteID` VARCHAR(20) NOT NULL,
	`IdentityHash` VARBINARY(64) NOT NULL,
	`Details` BLOB NOT NULL,
	`DateRecorded` BIGINT NOT NULL,
	`DateUploaded` BIGINT NOT NULL,
	`EMRSoftware` VARCHAR(20) NULL,
	`EMRID` VARCHAR(25) NULL,
	KEY `IX_Patient_DateUploaded` (`SiteID`, `DateUploaded`),
	KEY `IX_Patient_EMR` (`SiteID`, `EMRSoftware`, `EMRID`),
	CONSTRAINT `FK_Patient_Site` FOREIGN KEY (`SiteID`) REFERENCES `Site` (`SiteID`) ON DELETE CASCADE
) ENGINE=InnoDB;

-- A test the server asked a client device (TargetMachineID "XXXX-XXXX") to perform.
CREATE TABLE `ScheduledTest` (
	`PatientID` BIGINT NOT NULL,
	`TestType` VARCHAR(10) NOT NULL,
	`TargetMachineID` VARCHAR(10) NULL,
	`SchedulingDeviceID` VARBINARY(256) NULL,
	`DateScheduled` BIGINT NOT NULL,
	PRIMARY KEY (`PatientID`, `TestType`),
	CONSTRAINT `FK_ScheduledTest_Patient` FOREIGN KEY (`PatientID`) REFERENCES `Patient` (`ID`) ON DELETE CASCADE
) ENGINE=InnoDB;

-- An uploaded test; its files are complete once the last one arrived (or it has none).
CREATE TABLE `Test` (
	`PatientID` BIGINT NOT NULL,
	`TestDate` BIGINT NOT NULL,
	`TestType` VARCHAR(10) NOT NULL,
	`DateOffset` INT NULL,
	`DeviceID` VARBINARY(256) NULL,
	`DeviceSoftware` VARCHAR(20) NOT NULL DEFAULT '',
	`Comments` BLOB NULL,
	`PatientDetails` BLOB NULL,
	`Other` BLOB NULL,
	`IsStatTest` TINYINT NULL,
	`BestPre` BIGINT NULL,
	`BestPost` BIGINT NULL,
	`Predictors` BLOB NULL,
	`FileCount` INT NOT NULL DEFAULT 0,
	`FilesComplete` TINYINT NOT NULL DEFAULT 0,
	`DateUploaded` BIGINT NOT NULL,
	`IsScheduled` TINYINT NOT NULL DEFAULT 0,
	`IsArchived` TINYINT NOT NULL DEFAULT 0,
	PRIMARY KEY (`PatientID`, `TestDate`),
	CONSTRAINT `FK_Test_Patient` FOREIGN KEY (`PatientID`) REFERENCES `Patient` (`ID`) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE `TestFile` (
	`PatientID` BIGINT NOT NULL,
	`TestDate` BIGINT NOT NULL,
	`Name` VARCHAR(10) NOT NULL,
	`File` MEDIUMBLOB NOT NULL,
	`Hash` VARBINARY(64) NOT NULL,
	PRIMARY KEY (`PatientID`, `TestDate`, `Name`),
	CONSTRAINT `FK_TestFile_Test` FOREIGN KEY (`PatientID`, `TestDate`) REFERENCES `Test` (`PatientID`, `TestDate`) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE `LocalDatabase` (
	`DeviceID` VARBINARY(256) NOT NULL,
	`Name` VARCHAR(48) NOT NULL,
	`SiteID` VARCHAR(20) NOT NULL,
	`Content` LONGBLOB NOT NULL,
	`Hash` VARBINARY(20) NOT NULL,
	`DateUploaded` BIGINT NOT NULL,
	PRIMARY KEY (`DeviceID`, `Name`),
	CONSTRAINT `FK_LocalDatabase_Site` FOREIGN KEY (`SiteID`) REFERENCES `Site` (`SiteID`) ON DELETE CASCADE
) ENGINE=InnoDB;

-- Push messages waiting for the cloud's message service (stubs/cloud CloudStandIn) to send
-- them to the subscribers of a site's channel.
CREATE TABLE `PushMessage` (
	`ID` BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
	`SiteID` VARCHAR(20) NOT NULL,
	`Channel` VARCHAR(64) NOT NULL,
	`Message` VARCHAR(255) NOT NULL
) ENGINE=InnoDB;

DELIMITER //

-- ---------------------------------------------------------------- helpers

CREATE FUNCTION `_NowTicks`() RETURNS BIGINT NOT DETERMINISTIC NO SQL
	RETURN CAST(UNIX_TIMESTAMP(NOW(6)) * 10000000 AS SIGNED) + 621355968000000000 //

-- Gives a value the TINYINT type that the programs read as sbyte.
CREATE FUNCTION `_Tiny`(pValue INT) RETURNS TINYINT DETERMINISTIC NO SQL
	RETURN pValue //

CREATE FUNCTION `_IsSite`(pSiteID VARCHAR(20), pHashKey VARBINARY(64)) RETURNS TINYINT NOT DETERMINISTIC READS SQL DATA
	RETURN EXISTS(SELECT 1 FROM `Site` WHERE `SiteID` = pSiteID AND `HashKey` = pHashKey) //

CREATE FUNCTION `_IsWeakSite`(pSiteID VARCHAR(20), pWeakHashKey VARBINARY(64)) RETURNS TINYINT NOT DETERMINISTIC READS SQL DATA
	RETURN EXISTS(SELECT 1 FROM `Site` WHERE `SiteID` = pSiteID AND `WeakHashKey` = pWeakHashKey) //

-- "XXXX-XXXX" of a 4-byte serial.
CREATE FUNCTION `_FormatUserID`(pUserID BINARY(4)) RETURNS VARCHAR(10) DETERMINISTIC NO SQL
	RETURN CONCAT(LEFT(HEX(pUserID), 4), '-', SUBSTRING(HEX(pUserID), 5)) //

CREATE PROCEDURE `_RefuseCredentials`()
	SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Invalid site credentials' //

-- ---------------------------------------------------------------- sites and credentials

CREATE FUNCTION `ValidateSiteCredentials`(pUsername VARCHAR(20), pHashKey VARBINARY(64)) RETURNS TINYINT UNSIGNED NOT DETERMINISTIC READS SQL DATA
	RETURN `_IsSite`(pUsername, pHashKey) //

CREATE FUNCTION `ValidateWeakSiteCredentials`(pUsername VARCHAR(20), pWeakHashKey VARBINARY(64)) RETURNS TINYINT UNSIGNED NOT DETERMINISTIC READS SQL DATA
	RETURN `_IsWeakSite`(pUsername, pWeakHashKey) //

-- The site's key wrapped with the password-derived key, or NULL for wrong credentials.
CREATE FUNCTION `GetPasswordKey`(pUsername VARCHAR(20), pHashKey VARBINARY(64)) RETURNS VARBINARY(255) NOT DETERMINISTIC READS SQL DATA
	RETURN (SELECT `PasswordKey` FROM `Site` WHERE `SiteID` = pUsername AND `HashKey` = pHashKey) //

-- The site's encrypted details, for its site key or its weak key.
CREATE FUNCTION `GetSiteDetails`(pSiteID VARCHAR(20), pHashKey VARBINARY(64)) RETURNS BLOB NOT DETERMINISTIC READS SQL DATA
	RETURN (SELECT `Details` FROM `Site` WHERE `SiteID` = pSiteID AND (`HashKey` = pHashKey OR `WeakHashKey` = pHashKey)) //

-- Success 1 created; 0 incomplete; -1 the name is taken.
CREATE PROCEDURE `AddSite2`(pDeviceID VARBINARY(256), pUsername VARCHAR(20), pHashKey VARBINARY(64), pWeakHashKey VARBINARY(64), pPasswordKey VARBINARY(255), pRSAKey VARBINARY(512), pDetails BLOB, OUT pSuccess TINYINT)
BEGIN
	IF pUsername IS NULL OR TRIM(pUsername) = '' OR pHashKey IS NULL OR pWeakHashKey IS NULL OR pPasswordKey IS NULL THEN
		SET pSuccess = 0;
	ELSEIF EXISTS(SELECT 1 FROM `Site` WHERE `SiteID` = pUsername) THEN
		SET pSuccess = -1;
	ELSE
		INSERT INTO `Site` (`SiteID`, `HashKey`, `WeakHashKey`, `PasswordKey`, `RSAKey`, `Details`, `CreatedByDevice`, `DateCreated`)
			VALUES (pUsername, pHashKey, pWeakHashKey, pPasswordKey, pRSAKey, pDetails, pDeviceID, `_NowTicks`());
		SET pSuccess = 1;
	END IF;
END //

-- Rows affected: 1 when the old key was right and the password changed.
CREATE PROCEDURE `SetSitePassword`(pSiteID VARCHAR(20), pOldHashKey VARBINARY(64), pNewHashKey VARBINARY(64), pNewPasswordKey VARBINARY(255))
	UPDATE `Site` SET `HashKey` = pNewHashKey, `PasswordKey` = pNewPasswordKey
		WHERE `SiteID` = pSiteID AND `HashKey` = pOldHashKey AND pNewHashKey IS NOT NULL AND pNewPasswordKey IS NOT NULL //

-- One row (DeactivationDate, Reason) while the site is to be deactivated.
CREATE PROCEDURE `GetSitePendingDeactivationStatus`(pUserHash VARBINARY(64), pHashKey VARBINARY(64), pSiteID VARCHAR(20), OUT pSuccess TINYINT)
BEGIN
	IF `_IsSite`(pSiteID, pHashKey) = 0 AND `_IsWeakSite`(pSiteID, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSE
		SELECT `PendingDeactivationDate` AS `DeactivationDate`, COALESCE(`PendingDeactivationReason`, '') AS `Reason`
			FROM `Site` WHERE `SiteID` = pSiteID AND `PendingDeactivationDate` IS NOT NULL;
		SET pSuccess = 1;
	END IF;
END //

-- ---------------------------------------------------------------- devices

-- A VALRARIX Server joins the site it logs in with. Success 1, -2 bad credentials.
CREATE PROCEDURE `RegisterServer2`(pMachineID VARBINARY(256), pUsername VARCHAR(20), pHashKey VARBINARY(64), OUT pSuccess TINYINT)
BEGIN
	IF `_IsSite`(pUsername, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSE
		INSERT INTO `Device` (`DeviceID`, `Program`, `SiteID`, `DateRegistered`) VALUES (pMachineID, 'valrarix-server', pUsername, `_NowTicks`())
			ON DUPLICATE KEY UPDATE `SiteID` = VALUES(`SiteID`), `DateSignedOut` = NULL;
		SET pSuccess = 1;
	END IF;
END //

-- A VALRARIX Client joins the site and gets its serial number (UserID) and the site's wrapped
-- key. Success -2 bad credentials, -3 the device belongs to another site (until it signs out);
-- otherwise -1: the device is registered but no licence is granted (a licence is never granted
-- here).
CREATE PROCEDURE `RegisterBear`(pDeviceID VARBINARY(256), pUsername VARCHAR(20), pHashKey VARBINARY(64), OUT pPasswordKey VARBINARY(255), OUT pUserID BINARY(4), OUT pSuccess TINYINT)
BEGIN
	DECLARE vSiteID VARCHAR(20) DEFAULT NULL;
	DECLARE vUserID BINARY(4);
	SET pPasswordKey = NULL, pUserID = NULL;
	SELECT `SiteID` INTO vSiteID FROM `Device` WHERE `DeviceID` = pDeviceID AND `Program` = 'valrarix-client' AND `DateSignedOut` IS NULL;
	IF `_IsSite`(pUsername, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSEIF vSiteID IS NOT NULL AND vSiteID <> pUsername THEN
		SET pSuccess = -3;
	ELSE
		IF vSiteID IS NULL THEN
			REPEAT
				SET vUserID = RANDOM_BYTES(4);
			UNTIL NOT EXISTS(SELECT 1 FROM `Device` WHERE `UserID` = vUserID) END REPEAT;
			INSERT INTO `Device` (`DeviceID`, `Program`, `SiteID`, `UserID`, `DateRegistered`) VALUES (pDeviceID, 'valrarix-client', pUsername, vUserID, `_NowTicks`())
				ON DUPLICATE KEY UPDATE `SiteID` = pUsername, `DateRegistered` = `_NowTicks`(), `DateSignedOut` = NULL;
		ELSE
			UPDATE `Device` SET `DateSignedOut` = NULL WHERE `DeviceID` = pDeviceID AND `Program` = 'valrarix-client';
		END IF;
		SELECT `UserID` INTO pUserID FROM `Device` WHERE `DeviceID` = pDeviceID AND `Program` = 'valrarix-client';
		SELECT `PasswordKey` INTO pPasswordKey FROM `Site` WHERE `SiteID` = pUsername;
		SET pSuccess = -1;
	END IF;
END //

-- The licence server's answer for a client: always -1 (disabled); no licence is granted.
CREATE PROCEDURE `ObtainClientLicence`(pSiteID VARCHAR(20), pDeviceID VARBINARY(256), OUT pSuccess TINYINT)
	SET pSuccess = -1 //

-- Moves a registration (and its settings) to the device's new ID. Success 1, -2 bad credentials.
CREATE PROCEDURE `UpdateDeviceID`(pUsername VARCHAR(20), pHashKey VARBINARY(64), pProgram VARCHAR(15), pOldDeviceID VARBINARY(256), pDeviceID VARBINARY(256), OUT pSuccess TINYINT)
BEGIN
	IF `_IsSite`(pUsername, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSE
		IF EXISTS(SELECT 1 FROM `Device` WHERE `DeviceID` = pOldDeviceID AND `Program` = pProgram AND `SiteID` = pUsername) THEN
			IF EXISTS(SELECT 1 FROM `Device` WHERE `DeviceID` = pDeviceID AND `Program` = pProgram) THEN
				DELETE FROM `Device` WHERE `DeviceID` = pOldDeviceID AND `Program` = pProgram;
			ELSE
				UPDATE `Device` SET `DeviceID` = pDeviceID WHERE `DeviceID` = pOldDeviceID AND `Program` = pProgram;
			END IF;
		END IF;
		SET pSuccess = 1;
	END IF;
END //

-- The site's signed-in client devices. Success 1, -2 bad credentials (no rows).
CREATE PROCEDURE `GetEvlaLorDevices`(pSiteID VARCHAR(20), pHashKey VARBINARY(64), OUT pSuccess TINYINT)
BEGIN
	IF `_IsSite`(pSiteID, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSE
		SELECT `DeviceID`, `UserID`, `NickName` FROM `Device`
			WHERE `SiteID` = pSiteID AND `Program` = 'valrarix-client' AND `DateSignedOut` IS NULL ORDER BY `DateRegistered`;
		SET pSuccess = 1;
	END IF;
END //

-- Success 1 signed out, 0 not a device of the site, -2 bad credentials.
CREATE PROCEDURE `SignOutBearClient`(pDeviceID VARBINARY(256), pSiteID VARCHAR(20), pHashKey VARBINARY(64), OUT pSuccess TINYINT)
BEGIN
	IF `_IsWeakSite`(pSiteID, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSEIF NOT EXISTS(SELECT 1 FROM `Device` WHERE `DeviceID` = pDeviceID AND `Program` = 'valrarix-client' AND `SiteID` = pSiteID) THEN
		SET pSuccess = 0;
	ELSE
		UPDATE `Device` SET `DateSignedOut` = `_NowTicks`() WHERE `DeviceID` = pDeviceID AND `Program` = 'valrarix-client';
		SET pSuccess = 1;
	END IF;
END //

-- pTicks: the 8 little-endian bytes of the device's UTC ticks.
CREATE PROCEDURE `MarkSync`(pDeviceID VARBINARY(256), pProgram VARCHAR(15), pTicks VARBINARY(352))
	UPDATE `Device` SET `LastSync` = CAST(CONV(HEX(REVERSE(pTicks)), 16, 10) AS SIGNED)
		WHERE `DeviceID` = pDeviceID AND `Program` = pProgram AND LENGTH(pTicks) = 8 //

-- Success 1 stored, 0 bad credentials.
CREATE PROCEDURE `AddLocalDatabase`(pName VARCHAR(48), pDeviceID VARBINARY(256), pSiteID VARCHAR(20), pWeakHashKey VARBINARY(64), pDatabase LONGBLOB, pHash VARBINARY(20), OUT pSuccess TINYINT)
BEGIN
	IF `_IsWeakSite`(pSiteID, pWeakHashKey) = 0 OR pDatabase IS NULL THEN
		SET pSuccess = 0;
	ELSE
		REPLACE INTO `LocalDatabase` (`DeviceID`, `Name`, `SiteID`, `Content`, `Hash`, `DateUploaded`)
			VALUES (pDeviceID, pName, pSiteID, pDatabase, pHash, `_NowTicks`());
		SET pSuccess = 1;
	END IF;
END //

-- ---------------------------------------------------------------- settings

-- Rows Setting, IsDefault (1 device-wide, 0 the user's), State, Value.
CREATE PROCEDURE `GetSmallSettings`(pDeviceID VARBINARY(256), pUserSID VARBINARY(64), pProgram VARCHAR(15))
BEGIN
	DECLARE vDeviceWide TINYINT DEFAULT 1;
	DECLARE vUsers TINYINT DEFAULT 0;
	SELECT `Setting`, vDeviceWide AS `IsDefault`, `State`, `Value` FROM `SmallDeviceSettings` WHERE `DeviceID` = pDeviceID AND `Program` = pProgram
	UNION ALL
	SELECT `Setting`, vUsers, `State`, `Value` FROM `SmallSettings` WHERE `DeviceID` = pDeviceID AND `Program` = pProgram AND `UserSID` = pUserSID;
END //

CREATE PROCEDURE `GetBigSettings`(pDeviceID VARBINARY(256), pUserSID VARBINARY(64), pProgram VARCHAR(15))
BEGIN
	DECLARE vDeviceWide TINYINT DEFAULT 1;
	DECLARE vUsers TINYINT DEFAULT 0;
	SELECT `Setting`, vDeviceWide AS `IsDefault`, `State`, `Value` FROM `EncryptedDeviceSettings` WHERE `DeviceID` = pDeviceID AND `Program` = pProgram
	UNION ALL
	SELECT `Setting`, vUsers, `State`, `Value` FROM `EncryptedSettings` WHERE `DeviceID` = pDeviceID AND `Program` = pProgram AND `UserSID` = pUserSID;
END //

-- A device's value becomes the weak value; a locked one stays; NULL forgets it.
CREATE PROCEDURE `SetSmallSetting`(pDeviceID VARBINARY(256), pUserSID VARBINARY(64), pProgram VARCHAR(15), pSetting VARCHAR(25), pValue TINYINT UNSIGNED)
BEGIN
	IF pValue IS NULL THEN
		DELETE FROM `SmallSettings` WHERE `DeviceID` = pDeviceID AND `Program` = pProgram AND `UserSID` = pUserSID AND `Setting` = pSetting AND `State` < 2;
	ELSE
		INSERT INTO `SmallSettings` (`DeviceID`, `Program`, `UserSID`, `Setting`, `State`, `Value`) VALUES (pDeviceID, pProgram, pUserSID, pSetting, 0, pValue)
			ON DUPLICATE KEY UPDATE `Value` = IF(`State` >= 2, `Value`, VALUES(`Value`)), `State` = IF(`State` >= 2, `State`, 0);
	END IF;
END //

CREATE PROCEDURE `SetBigSetting`(pDeviceID VARBINARY(256), pUserSID VARBINARY(64), pProgram VARCHAR(15), pSetting VARCHAR(25), pValue BLOB)
BEGIN
	IF pValue IS NULL THEN
		DELETE FROM `EncryptedSettings` WHERE `DeviceID` = pDeviceID AND `Program` = pProgram AND `UserSID` = pUserSID AND `Setting` = pSetting AND `State` < 2;
	ELSE
		INSERT INTO `EncryptedSettings` (`DeviceID`, `Program`, `UserSID`, `Setting`, `State`, `Value`) VALUES (pDeviceID, pProgram, pUserSID, pSetting, 0, pValue)
			ON DUPLICATE KEY UPDATE `Value` = IF(`State` >= 2, `Value`, VALUES(`Value`)), `State` = IF(`State` >= 2, `State`, 0);
	END IF;
END //

CREATE PROCEDURE `SetSmallDeviceSetting`(pDeviceID VARBINARY(256), pProgram VARCHAR(15), pSetting VARCHAR(25), pValue TINYINT UNSIGNED)
BEGIN
	IF pValue IS NULL THEN
		DELETE FROM `SmallDeviceSettings` WHERE `DeviceID` = pDeviceID AND `Program` = pProgram AND `Setting` = pSetting AND `State` < 2;
	ELSE
		INSERT INTO `SmallDeviceSettings` (`DeviceID`, `Program`, `Setting`, `State`, `Value`) VALUES (pDeviceID, pProgram, pSetting, 0, pValue)
			ON DUPLICATE KEY UPDATE `Value` = IF(`State` >= 2, `Value`, VALUES(`Value`)), `State` = IF(`State` >= 2, `State`, 0);
	END IF;
END //

CREATE PROCEDURE `SetBigDeviceSetting`(pDeviceID VARBINARY(256), pProgram VARCHAR(15), pSetting VARCHAR(25), pValue BLOB)
BEGIN
	IF pValue IS NULL THEN
		DELETE FROM `EncryptedDeviceSettings` WHERE `DeviceID` = pDeviceID AND `Program` = pProgram AND `Setting` = pSetting AND `State` < 2;
	ELSE
		INSERT INTO `EncryptedDeviceSettings` (`DeviceID`, `Program`, `Setting`, `State`, `Value`) VALUES (pDeviceID, pProgram, pSetting, 0, pValue)
			ON DUPLICATE KEY UPDATE `Value` = IF(`State` >= 2, `Value`, VALUES(`Value`)), `State` = IF(`State` >= 2, `State`, 0);
	END IF;
END //

-- ---------------------------------------------------------------- patients and scheduled tests

-- The server schedules a test of an EMR's patient on a client device (pTargetMachineID
-- "XXXX-XXXX") and the device is told to sync. Success 1; -1 no such device; 0 unknown test
-- type; -2 bad credentials.
CREATE PROCEDURE `ScheduleTest4`(pSiteID VARCHAR(20), pHashKey VARBINARY(64), pEMRID VARCHAR(25), pEMRSoftware VARCHAR(20), pDetails BLOB, pIdentityHash VARBINARY(64), pTestType VARCHAR(10), pTargetMachineID VARCHAR(10), OUT pSuccess TINYINT)
BEGIN
	DECLARE vPatientID BIGINT DEFAULT NULL;
	DECLARE vTarget VARCHAR(10) DEFAULT UPPER(pTargetMachineID);
	IF `_IsSite`(pSiteID, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSEIF NOT EXISTS(SELECT 1 FROM `Device` WHERE `SiteID` = pSiteID AND `Program` = 'valrarix-client' AND `DateSignedOut` IS NULL AND `_FormatUserID`(`UserID`) = vTarget) THEN
		SET pSuccess = -1;
	ELSEIF pTestType NOT IN ('ECG', 'Spirometry', 'ABPM') OR pDetails IS NULL OR pIdentityHash IS NULL THEN
		SET pSuccess = 0;
	ELSE
		SELECT `ID` INTO vPatientID FROM `Patient`
			WHERE `SiteID` = pSiteID AND `EMRSoftware` <=> pEMRSoftware AND `EMRID` <=> pEMRID AND `IdentityHash` = pIdentityHash ORDER BY `ID` DESC LIMIT 1;
		IF vPatientID IS NULL THEN
			-- The EMR's ID now belongs to this patient only.
			UPDATE `Patient` SET `EMRSoftware` = NULL, `EMRID` = NULL WHERE `SiteID` = pSiteID AND `EMRSoftware` = pEMRSoftware AND `EMRID` = pEMRID;
			INSERT INTO `Patient` (`SiteID`, `IdentityHash`, `Details`, `DateRecorded`, `DateUploaded`, `EMRSoftware`, `EMRID`)
				VALUES (pSiteID, pIdentityHash, pDetails, `_NowTicks`(), `_NowTicks`(), pEMRSoftware, pEMRID);
			SET vPatientID = LAST_INSERT_ID();
		ELSE
			UPDATE `Patient` SET `Details` = pDetails WHERE `ID` = vPatientID;
		END IF;
		INSERT INTO `ScheduledTest` (`PatientID`, `TestType`, `TargetMachineID`, `DateScheduled`) VALUES (vPatientID, pTestType, vTarget, `_NowTicks`())
			ON DUPLICATE KEY UPDATE `TargetMachineID` = VALUES(`TargetMachineID`), `DateScheduled` = VALUES(`DateScheduled`);
		INSERT INTO `PushMessage` (`SiteID`, `Channel`, `Message`) VALUES (pSiteID, vTarget, 'cloudSync');
		SET pSuccess = 1;
	END IF;
END //

-- One row for each test scheduled on this device (or on no particular device).
CREATE PROCEDURE `GetScheduledPatients2`(pSiteID VARCHAR(20), pWeakHashKey VARBINARY(64), pDeviceID VARBINARY(256))
BEGIN
	DECLARE vTarget VARCHAR(10) DEFAULT NULL;
	IF `_IsWeakSite`(pSiteID, pWeakHashKey) = 0 THEN
		CALL `_RefuseCredentials`();
	END IF;
	SELECT `_FormatUserID`(`UserID`) INTO vTarget FROM `Device` WHERE `DeviceID` = pDeviceID AND `Program` = 'valrarix-client' AND `SiteID` = pSiteID;
	SELECT p.`ID`, p.`IdentityHash`, p.`DateRecorded`, p.`Details`, p.`EMRSoftware`, p.`EMRID`, p.`DateUploaded`,
			s.`DateScheduled`, s.`SchedulingDeviceID`, s.`TestType`,
			(SELECT COUNT(*) FROM `Test` AS t WHERE t.`PatientID` = p.`ID` AND t.`TestType` = s.`TestType` AND t.`DateUploaded` >= s.`DateScheduled`) AS `TestPerformedCount`
		FROM `ScheduledTest` AS s INNER JOIN `Patient` AS p ON p.`ID` = s.`PatientID`
		WHERE p.`SiteID` = pSiteID AND (s.`TargetMachineID` IS NULL OR s.`TargetMachineID` = vTarget)
		ORDER BY p.`ID`, s.`TestType`;
END //

-- Success 1 removed (pTestType NULL: every type), 0 no such patient, -2 bad credentials.
CREATE PROCEDURE `DeleteScheduledTest2`(pID BIGINT, pSiteID VARCHAR(20), pWeakHashKey VARBINARY(64), pIdentityHash VARBINARY(64), pTestType VARCHAR(10), pDeviceID VARBINARY(256), OUT pSuccess TINYINT)
BEGIN
	IF `_IsWeakSite`(pSiteID, pWeakHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSEIF NOT EXISTS(SELECT 1 FROM `Patient` WHERE `ID` = pID AND `SiteID` = pSiteID AND `IdentityHash` = pIdentityHash) THEN
		SET pSuccess = 0;
	ELSE
		DELETE FROM `ScheduledTest` WHERE `PatientID` = pID AND (pTestType IS NULL OR `TestType` = pTestType);
		SET pSuccess = 1;
	END IF;
END //

-- A client's patient: pID NULL (or not this patient's) makes a new one, whose ID is returned.
-- Success 1, 0 incomplete, -2 bad credentials.
CREATE PROCEDURE `UploadPatient2`(pSiteID VARCHAR(20), pHashKey VARBINARY(64), INOUT pID BIGINT, pDateUploaded BIGINT, pDateRecorded BIGINT, pDetails BLOB, pIdentityHash VARBINARY(64), OUT pSuccess TINYINT)
BEGIN
	IF `_IsWeakSite`(pSiteID, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSEIF pDetails IS NULL OR pIdentityHash IS NULL OR pDateUploaded IS NULL OR pDateRecorded IS NULL THEN
		SET pSuccess = 0;
	ELSEIF pID IS NOT NULL AND EXISTS(SELECT 1 FROM `Patient` WHERE `ID` = pID AND `SiteID` = pSiteID AND `IdentityHash` = pIdentityHash) THEN
		UPDATE `Patient` SET `Details` = pDetails, `DateRecorded` = pDateRecorded, `DateUploaded` = pDateUploaded WHERE `ID` = pID;
		SET pSuccess = 1;
	ELSE
		INSERT INTO `Patient` (`SiteID`, `IdentityHash`, `Details`, `DateRecorded`, `DateUploaded`) VALUES (pSiteID, pIdentityHash, pDetails, pDateRecorded, pDateUploaded);
		SET pID = LAST_INSERT_ID();
		SET pSuccess = 1;
	END IF;
END //

CREATE FUNCTION `GetPatientIDFromDateUploaded`(pSiteID VARCHAR(20), pDateUploaded BIGINT) RETURNS BIGINT NOT DETERMINISTIC READS SQL DATA
	RETURN (SELECT `ID` FROM `Patient` WHERE `SiteID` = pSiteID AND `DateUploaded` = pDateUploaded ORDER BY `ID` DESC LIMIT 1) //

CREATE FUNCTION `DoesPatientExist`(pSiteID VARCHAR(20), pID BIGINT, pDateRecorded BIGINT) RETURNS TINYINT NOT DETERMINISTIC READS SQL DATA
	RETURN EXISTS(SELECT 1 FROM `Patient` WHERE `ID` = pID AND `SiteID` = pSiteID AND `DateRecorded` = pDateRecorded) //

CREATE FUNCTION `DoesTestExist`(pSiteID VARCHAR(20), pID BIGINT, pDateRecorded BIGINT) RETURNS TINYINT NOT DETERMINISTIC READS SQL DATA
	RETURN EXISTS(SELECT 1 FROM `Test` AS t INNER JOIN `Patient` AS p ON p.`ID` = t.`PatientID` WHERE p.`SiteID` = pSiteID AND t.`PatientID` = pID AND t.`TestDate` = pDateRecorded) //

-- ---------------------------------------------------------------- uploaded tests and files

-- Shared by UploadECG2, UploadSpirometry2 and UploadABPM2. Success 1, -1 no such patient,
-- -2 bad credentials.
CREATE PROCEDURE `_UploadTest`(pSiteID VARCHAR(20), pWeakHashKey VARBINARY(64), pDeviceID VARBINARY(256), pDeviceSoftware VARCHAR(20), pID BIGINT, pDateRecorded BIGINT, pDateOffset INT, pDateUploaded BIGINT, pComments BLOB, pPatientDetails BLOB, pOther BLOB,
		pTestType VARCHAR(10), pIsStatTest TINYINT, pBestPre BIGINT, pBestPost BIGINT, pPredictors BLOB, pFileCount INT, OUT pSuccess TINYINT)
BEGIN
	IF `_IsWeakSite`(pSiteID, pWeakHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSEIF pID IS NULL OR pDateRecorded IS NULL OR NOT EXISTS(SELECT 1 FROM `Patient` WHERE `ID` = pID AND `SiteID` = pSiteID) THEN
		SET pSuccess = -1;
	ELSE
		DELETE FROM `TestFile` WHERE `PatientID` = pID AND `TestDate` = pDateRecorded;
		REPLACE INTO `Test` (`PatientID`, `TestDate`, `TestType`, `DateOffset`, `DeviceID`, `DeviceSoftware`, `Comments`, `PatientDetails`, `Other`, `IsStatTest`, `BestPre`, `BestPost`, `Predictors`,
				`FileCount`, `FilesComplete`, `DateUploaded`, `IsScheduled`, `IsArchived`)
			VALUES (pID, pDateRecorded, pTestType, pDateOffset, pDeviceID, COALESCE(pDeviceSoftware, ''), pComments, pPatientDetails, pOther, pIsStatTest, pBestPre, pBestPost, pPredictors,
				COALESCE(pFileCount, 0), COALESCE(pFileCount, 0) = 0, COALESCE(pDateUploaded, `_NowTicks`()),
				EXISTS(SELECT 1 FROM `ScheduledTest` WHERE `PatientID` = pID AND `TestType` = pTestType), 0);
		SET pSuccess = 1;
	END IF;
END //

CREATE PROCEDURE `UploadECG2`(pSiteID VARCHAR(20), pWeakHashKey VARBINARY(64), pDeviceID VARBINARY(256), pDeviceSoftware VARCHAR(20), pID BIGINT, pDateRecorded BIGINT, pDateOffset INT, pDateUploaded BIGINT,
		pComments BLOB, pPatientDetails BLOB, pOther BLOB, pIsStatTest TINYINT, pFileCount INT, OUT pSuccess TINYINT)
	CALL `_UploadTest`(pSiteID, pWeakHashKey, pDeviceID, pDeviceSoftware, pID, pDateRecorded, pDateOffset, pDateUploaded, pComments, pPatientDetails, pOther,
		'ECG', pIsStatTest, NULL, NULL, NULL, pFileCount, pSuccess) //

CREATE PROCEDURE `UploadSpirometry2`(pSiteID VARCHAR(20), pWeakHashKey VARBINARY(64), pDeviceID VARBINARY(256), pDeviceSoftware VARCHAR(20), pID BIGINT, pDateRecorded BIGINT, pDateOffset INT, pDateUploaded BIGINT,
		pComments BLOB, pPatientDetails BLOB, pBestPre BIGINT, pBestPost BIGINT, pPredictors BLOB, pOther BLOB, pFileCount INT, OUT pSuccess TINYINT)
	CALL `_UploadTest`(pSiteID, pWeakHashKey, pDeviceID, pDeviceSoftware, pID, pDateRecorded, pDateOffset, pDateUploaded, pComments, pPatientDetails, pOther,
		'Spirometry', NULL, pBestPre, pBestPost, pPredictors, pFileCount, pSuccess) //

CREATE PROCEDURE `UploadABPM2`(pSiteID VARCHAR(20), pWeakHashKey VARBINARY(64), pDeviceID VARBINARY(256), pDeviceSoftware VARCHAR(20), pID BIGINT, pDateRecorded BIGINT, pDateOffset INT, pDateUploaded BIGINT,
		pComments BLOB, pPatientDetails BLOB, pOther BLOB, pFileCount INT, OUT pSuccess TINYINT)
	CALL `_UploadTest`(pSiteID, pWeakHashKey, pDeviceID, pDeviceSoftware, pID, pDateRecorded, pDateOffset, pDateUploaded, pComments, pPatientDetails, pOther,
		'ABPM', NULL, NULL, NULL, NULL, pFileCount, pSuccess) //

-- One file of an uploaded test; the first clears earlier ones, the last completes the test.
-- Success 1, -1 no such test, -2 bad credentials.
CREATE PROCEDURE `UploadTestFile2`(pSiteID VARCHAR(20), pWeakHashKey VARBINARY(64), pID BIGINT, pDateRecorded BIGINT, pFileName VARCHAR(10), pTestFile MEDIUMBLOB, pIsFirst TINYINT, pIsLast TINYINT, OUT pSuccess TINYINT)
BEGIN
	IF `_IsWeakSite`(pSiteID, pWeakHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSEIF pFileName IS NULL OR pTestFile IS NULL OR NOT EXISTS(SELECT 1 FROM `Test` AS t INNER JOIN `Patient` AS p ON p.`ID` = t.`PatientID`
			WHERE p.`SiteID` = pSiteID AND t.`PatientID` = pID AND t.`TestDate` = pDateRecorded) THEN
		SET pSuccess = -1;
	ELSE
		IF pIsFirst > 0 THEN
			DELETE FROM `TestFile` WHERE `PatientID` = pID AND `TestDate` = pDateRecorded;
			UPDATE `Test` SET `FilesComplete` = 0 WHERE `PatientID` = pID AND `TestDate` = pDateRecorded;
		END IF;
		REPLACE INTO `TestFile` (`PatientID`, `TestDate`, `Name`, `File`, `Hash`) VALUES (pID, pDateRecorded, pFileName, pTestFile, UNHEX(SHA2(pTestFile, 512)));
		IF pIsLast > 0 THEN
			UPDATE `Test` SET `FilesComplete` = 1 WHERE `PatientID` = pID AND `TestDate` = pDateRecorded;
		END IF;
		SET pSuccess = 1;
	END IF;
END //

-- The server's matches for an EMR's patient among the uploaded, unarchived tests of a type:
-- perfect = same identity and the EMR's ID (or none yet), possible = same identity or same
-- EMR ID. Success 1, -2 bad credentials.
CREATE PROCEDURE `HasTest`(pSiteID VARCHAR(20), pHashKey VARBINARY(64), pEMRID VARCHAR(25), pIdentityHash VARBINARY(64), pTestType VARCHAR(10),
		OUT pWasScheduled TINYINT, OUT pPatientID BIGINT, OUT pPossibleMatches INT, OUT pPerfectMatches INT, OUT pSuccess TINYINT)
BEGIN
	SET pWasScheduled = 0, pPatientID = NULL, pPossibleMatches = 0, pPerfectMatches = 0;
	IF `_IsSite`(pSiteID, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSE
		SELECT COUNT(*) INTO pPerfectMatches FROM `Test` AS t INNER JOIN `Patient` AS p ON p.`ID` = t.`PatientID`
			WHERE p.`SiteID` = pSiteID AND t.`TestType` = pTestType AND t.`IsArchived` = 0 AND t.`FilesComplete` = 1
				AND p.`IdentityHash` = pIdentityHash AND (pEMRID IS NULL OR p.`EMRID` IS NULL OR p.`EMRID` = pEMRID);
		SELECT COUNT(*) INTO pPossibleMatches FROM `Test` AS t INNER JOIN `Patient` AS p ON p.`ID` = t.`PatientID`
			WHERE p.`SiteID` = pSiteID AND t.`TestType` = pTestType AND t.`IsArchived` = 0 AND t.`FilesComplete` = 1
				AND (p.`IdentityHash` = pIdentityHash OR p.`EMRID` = pEMRID);
		SELECT p.`ID` INTO pPatientID FROM `Test` AS t INNER JOIN `Patient` AS p ON p.`ID` = t.`PatientID`
			WHERE p.`SiteID` = pSiteID AND t.`TestType` = pTestType AND t.`IsArchived` = 0 AND t.`FilesComplete` = 1
				AND p.`IdentityHash` = pIdentityHash AND (pEMRID IS NULL OR p.`EMRID` IS NULL OR p.`EMRID` = pEMRID)
			ORDER BY t.`DateUploaded` DESC LIMIT 1;
		SET pWasScheduled = EXISTS(SELECT 1 FROM `ScheduledTest` AS s INNER JOIN `Patient` AS p ON p.`ID` = s.`PatientID`
			WHERE p.`SiteID` = pSiteID AND s.`TestType` = pTestType AND p.`IdentityHash` = pIdentityHash AND (pEMRID IS NULL OR p.`EMRID` = pEMRID));
		SET pSuccess = 1;
	END IF;
END //

-- The site's tests whose files have all arrived (archived ones too when asked). Success 1,
-- -2 bad credentials (no rows).
CREATE PROCEDURE `GetTestInfo2`(pUsername VARCHAR(20), pHashKey VARBINARY(64), pAllowArchived TINYINT, OUT pSuccess TINYINT)
BEGIN
	IF `_IsSite`(pUsername, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSE
		SELECT p.`IdentityHash` AS `PatientIdentityHash`, t.`TestType`, p.`EMRID`, p.`EMRSoftware`, t.`PatientID`, t.`TestDate`, t.`DateOffset` AS `TestDateOffset`,
				t.`IsScheduled`, t.`DateUploaded`, t.`IsArchived`, t.`DeviceSoftware`, `_Tiny`(t.`BestPost` IS NOT NULL) AS `SpiroHasPosts`,
				t.`PatientDetails`, NULL AS `ExtraDetails`, t.`Comments`
			FROM `Test` AS t INNER JOIN `Patient` AS p ON p.`ID` = t.`PatientID`
			WHERE p.`SiteID` = pUsername AND t.`FilesComplete` = 1 AND (pAllowArchived > 0 OR t.`IsArchived` = 0)
			ORDER BY t.`DateUploaded`;
		SET pSuccess = 1;
	END IF;
END //

-- A test's files (Type = scp, pdf or abi; pWhichFiles NULL for all), once all have arrived.
CREATE PROCEDURE `GetTestFiles`(pUsername VARCHAR(20), pHashKey VARBINARY(64), pPatientID BIGINT, pTestDate BIGINT, pWhichFiles VARCHAR(10))
BEGIN
	IF `_IsSite`(pUsername, pHashKey) = 0 THEN
		CALL `_RefuseCredentials`();
	END IF;
	SELECT f.`Name` AS `Type`, f.`Hash`, f.`File`
		FROM `TestFile` AS f INNER JOIN `Test` AS t ON t.`PatientID` = f.`PatientID` AND t.`TestDate` = f.`TestDate` INNER JOIN `Patient` AS p ON p.`ID` = t.`PatientID`
		WHERE p.`SiteID` = pUsername AND f.`PatientID` = pPatientID AND f.`TestDate` = pTestDate AND t.`FilesComplete` = 1
			AND f.`Name` IN ('scp', 'pdf', 'abi') AND (pWhichFiles IS NULL OR f.`Name` = pWhichFiles)
		ORDER BY f.`Name`;
END //

-- A spirometry test's session files "sp1", "sp2", ...: pSequence -1 gives them all, newest
-- first, else only "sp<pSequence>". Success 1, 0 none, -2 bad credentials.
CREATE PROCEDURE `GetSpirometryTestFiles`(pUsername VARCHAR(20), pHashKey VARBINARY(64), pPatientID BIGINT, pTestDate BIGINT, pSequence INT, OUT pSuccess TINYINT)
BEGIN
	DECLARE vCount INT DEFAULT 0;
	IF `_IsSite`(pUsername, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSE
		SELECT COUNT(*) INTO vCount FROM `TestFile` AS f INNER JOIN `Patient` AS p ON p.`ID` = f.`PatientID`
			WHERE p.`SiteID` = pUsername AND f.`PatientID` = pPatientID AND f.`TestDate` = pTestDate AND f.`Name` LIKE 'sp%'
				AND (pSequence < 0 OR f.`Name` = CONCAT('sp', pSequence));
		SELECT f.`Hash`, f.`File` FROM `TestFile` AS f INNER JOIN `Patient` AS p ON p.`ID` = f.`PatientID`
			WHERE p.`SiteID` = pUsername AND f.`PatientID` = pPatientID AND f.`TestDate` = pTestDate AND f.`Name` LIKE 'sp%'
				AND (pSequence < 0 OR f.`Name` = CONCAT('sp', pSequence))
			ORDER BY CAST(SUBSTRING(f.`Name`, 3) AS UNSIGNED) DESC;
		SET pSuccess = IF(vCount > 0, 1, 0);
	END IF;
END //

-- Gives back a test that was taken but not kept (it shows in GetTestInfo2 again). Success 1,
-- 0 no such test, -2 bad credentials.
CREATE PROCEDURE `SimpleUnlockTest`(pUsername VARCHAR(20), pHashKey VARBINARY(64), pPatientID BIGINT, pTestDate BIGINT, OUT pSuccess TINYINT)
BEGIN
	IF `_IsSite`(pUsername, pHashKey) = 0 THEN
		SET pSuccess = -2;
	ELSEIF NOT EXISTS(SELECT 1 FROM `Test` AS t INNER JOIN `Patient` AS p ON p.`ID` = t.`PatientID`
			WHERE p.`SiteID` = pUsername AND t.`PatientID` = pPatientID AND t.`TestDate` = pTestDate) THEN
		SET pSuccess = 0;
	ELSE
		UPDATE `Test` SET `IsArchived` = 0 WHERE `PatientID` = pPatientID AND `TestDate` = pTestDate;
		SET pSuccess = 1;
	END IF;
END //

-- The EMR took the test: it is archived, the patient keeps the EMR's ID and the scheduled test
-- is done. With pPatientID NULL the EMR's scheduling of that test type is withdrawn.
CREATE PROCEDURE `ConcludeTest2`(pUsername VARCHAR(20), pHashKey VARBINARY(64), pEMRSoftware VARCHAR(20), pEMRID VARCHAR(25), pEMRIdentityHash VARBINARY(64), pPatientID BIGINT,
		pIdentityHash VARBINARY(64), pTestDate BIGINT, pDateTestUploaded BIGINT, pTestType VARCHAR(10))
BEGIN
	IF `_IsSite`(pUsername, pHashKey) = 0 THEN
		CALL `_RefuseCredentials`();
	END IF;
	IF pPatientID IS NULL THEN
		DELETE s FROM `ScheduledTest` AS s INNER JOIN `Patient` AS p ON p.`ID` = s.`PatientID`
			WHERE p.`SiteID` = pUsername AND p.`EMRSoftware` = pEMRSoftware AND p.`EMRID` = pEMRID AND s.`TestType` = pTestType;
	ELSEIF EXISTS(SELECT 1 FROM `Patient` WHERE `ID` = pPatientID AND `SiteID` = pUsername AND (pIdentityHash IS NULL OR `IdentityHash` = pIdentityHash)) THEN
		UPDATE `Test` SET `IsArchived` = 1
			WHERE `PatientID` = pPatientID AND `TestDate` = pTestDate AND (pDateTestUploaded IS NULL OR `DateUploaded` = pDateTestUploaded);
		IF pEMRID IS NOT NULL THEN
			UPDATE `Patient` SET `EMRSoftware` = pEMRSoftware, `EMRID` = pEMRID WHERE `ID` = pPatientID AND `EMRID` IS NULL;
		END IF;
		DELETE FROM `ScheduledTest` WHERE `PatientID` = pPatientID AND `TestType` = pTestType;
	END IF;
END //

DELIMITER ;
