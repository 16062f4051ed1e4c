-- Tables and stored procedures that NotificationDbManager records runs and notifications through
-- (MariaDB). Load into an empty database: mariadb <database> < NotificationSchema.sql
CREATE TABLE ENotificationRun (
	ID INT AUTO_INCREMENT PRIMARY KEY,
	Name VARCHAR(255) NOT NULL,
	StartTime DATETIME NOT NULL,
	EndTime DATETIME NULL
);

CREATE TABLE ENotification (
	ID INT AUTO_INCREMENT PRIMARY KEY,
	IDNotificationRun INT NOT NULL,
	IDAttack INT NOT NULL,
	Host VARCHAR(255) NOT NULL,
	PageUrl VARCHAR(2048) NOT NULL,
	Recipients TEXT NOT NULL,
	Success BOOLEAN NOT NULL,
	SendTime DATETIME NULL,
	Error TEXT NULL,
	FOREIGN KEY (IDNotificationRun) REFERENCES ENotificationRun (ID)
);

DELIMITER //

CREATE PROCEDURE newENotificationRun(IN i_Name VARCHAR(255), IN i_StartTime DATETIME, IN i_EndTime DATETIME, OUT o_id INT)
BEGIN
	INSERT INTO ENotificationRun (Name, StartTime, EndTime) VALUES (i_Name, i_StartTime, i_EndTime);
	SET o_id = LAST_INSERT_ID();
END//

CREATE PROCEDURE newENotification(IN i_IDNotificationRun INT, IN i_IDAttack INT, IN i_Host VARCHAR(255),
	IN i_PageUrl VARCHAR(2048), IN i_Recipients TEXT, IN i_Success BOOLEAN, IN i_SendTime DATETIME,
	IN i_Error TEXT, OUT o_id INT)
BEGIN
	INSERT INTO ENotification (IDNotificationRun, IDAttack, Host, PageUrl, Recipients, Success, SendTime, Error)
		VALUES (i_IDNotificationRun, i_IDAttack, i_Host, i_PageUrl, i_Recipients, i_Success, i_SendTime, i_Error);
	SET o_id = LAST_INSERT_ID();
END//

DELIMITER ;
