-- The tables and columns of the FlexiQuote database that SendFQDataToServer and ExternalSettings use.
CREATE TABLE quote1 (qtnno int, qtndate datetime, subquote int);
CREATE TABLE order1 (pono int, podate datetime);
CREATE TABLE miscquote (qtnno int, qtndate datetime);
CREATE TABLE customer (cust_id int);
CREATE TABLE insurer (insurer_id int);
CREATE TABLE debtor (invno nvarchar(20), invtype char(1), invdate datetime, cust_id int, insurer_id int);
CREATE TABLE creditor (invno nvarchar(20), invdate datetime, pono int, factored bit, remarks nvarchar(255));
CREATE TABLE payroll (uid int, tran_date datetime);
CREATE TABLE ExternalSettings (SettingType nvarchar(50), Username nvarchar(255), Property1 nvarchar(255), Property2 nvarchar(255), Property3 nvarchar(255));
