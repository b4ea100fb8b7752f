// Usings the project's files rely on without naming them.
global using Models.Enums;
global using Models.Helpers;
global using WorkSpaceLogEvent = Models.Dto.WorkSpaceLogEvent;
