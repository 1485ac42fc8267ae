CREATE TABLE Students (
    StudentGUID nvarchar(36) NOT NULL PRIMARY KEY,
    FirstName nvarchar(100),
    LastName nvarchar(100),
    Email nvarchar(255),
    Password nvarchar(100),
    UnicID nvarchar(50),
    OldEmail nvarchar(255),
    IsCreated bit NOT NULL DEFAULT 0
);
