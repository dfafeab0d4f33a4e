CREATE TABLE ConfigurationParameterTypes (Id int, Title nvarchar(50));
INSERT INTO ConfigurationParameterTypes VALUES (1, 'Host'), (2, 'UserName'), (3, 'Password'), (4, 'VirtualHost');
