CREATE TABLE [S查询] ([FullName] nvarchar(4000) NULL, [AccountDataLtdId] int NULL, [MyCell] nvarchar(4000) NULL, [CEcontractid] int NULL);
