CREATE TABLE ExternalStudents (
    StudentID int NOT NULL PRIMARY KEY,
    FirstName nvarchar(100),
    LastName nvarchar(100),
    Password nvarchar(100),
    OldEmail nvarchar(255)
);
CREATE TABLE SyncLog (
    StudentID int NOT NULL,
    IsError bit NOT NULL,
    Message nvarchar(1000)
);
