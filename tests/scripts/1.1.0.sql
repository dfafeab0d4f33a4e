CREATE TABLE ConfigurationGroupParameters (ParameterId int, Value nvarchar(200));
INSERT INTO ConfigurationGroupParameters (ParameterId) VALUES (1), (2), (3), (4);
