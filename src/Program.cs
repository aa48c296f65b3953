/*
 * Hosts the quotation API: one shared quotation instance serves five POST routes under /quotation.
 * Each route binds the JSON body to requestData, awaits the matching method and writes its
 * responseData back through answer.
 */
using BELVITRA.models;
using BELVITRA.services;
using Newtonsoft.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpContextAccessor();
builder.Services.AddSingleton<quotation>();
var app = builder.Build();

// Rows carry NULLs as DBNull, which Newtonsoft.Json writes as null.
static IResult answer(responseData resData)
{
    // Results.Content sends HTTP 200 whatever rStatus holds, so clients read the outcome from
    // rStatus and rData.rCode in the body.
    return Results.Content(JsonConvert.SerializeObject(resData), "application/json");
}

var routes = app.MapGroup("/quotation");
routes.MapPost("/sendQuotes", async (requestData req, quotation q) => answer(await q.sendQuotes(req)));
routes.MapPost("/getQuotesRequest", async (requestData req, quotation q) => answer(await q.getQuotesRequest(req)));
routes.MapPost("/quoteUpdate", async (requestData req, quotation q) => answer(await q.quoteUpdate(req)));
routes.MapPost("/quoteReject", async (requestData req, quotation q) => answer(await q.quoteReject(req)));
routes.MapPost("/QuotationStatus", async (requestData req, quotation q) => answer(await q.QuotationStatus(req)));

app.Run();
