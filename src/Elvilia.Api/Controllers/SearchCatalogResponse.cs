/*
 * Groups the results of a catalog search into three lists, of categories, services and
 * professionals, each starting empty so that a list left unfilled reads as empty rather than null.
 */
using Elvilia.Application.Professionals.DTOs;
using Elvilia.Application.Services;
using Elvilia.Application.Services.DTOs;
using Elvilia.Domain.Entities;
using Elvilia.Infrastructure.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using System.Security.Claims;

namespace Elvilia.Api.Controllers;

public class SearchCatalogResponse
{
    public List<ServiceCategoryCatalogDto> Categories { get; set; } = new List<ServiceCategoryCatalogDto>();
    public List<ServiceCatalogDto> Services { get; set; } = new List<ServiceCatalogDto>();
    public List<ProfessionalCatalogItemDto> Professionals { get; set; } = new List<ProfessionalCatalogItemDto>();
}
