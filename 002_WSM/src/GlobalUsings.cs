// Usings the project's files rely on without naming them.
global using Microsoft.AspNetCore.Authorization;
global using Microsoft.AspNetCore.Mvc;
global using Models;
global using Models.Dto;
global using Models.Enums;
global using Models.Helpers;
global using Services;
global using WorkSpaceLogEvent = Models.Dto.WorkSpaceLogEvent;
