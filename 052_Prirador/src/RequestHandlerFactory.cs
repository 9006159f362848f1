/*
 * Chooses the API handler for a request from its URL path. The absolute path is lowercased and
 * tested for each handler's .ashx name in a fixed order; the first substring match wins, and null
 * is returned when none matches. Because the test is a substring check, a path such as
 * /x/Boards.ashx/extra also selects KanbanBoardCreator.
 */
using System;
using System.Web;

internal class RequestHandlerFactory
{


	public RequestHandlerFactory()
	{
	}

	internal ApiHandlerBase GetHandler(HttpContext context)
	{
		string path = context.Request.Url.AbsolutePath.ToLower();
		if ( path.Contains("boards.ashx") ) return new KanbanBoardCreator(context); 
		if ( path.Contains("charts.ashx") ) return new GroupedChartHandler(context); 			
        if ( path.Contains("chartsdata.ashx") ) return new ChartHandler(context);             
        if ( path.Contains("customfields.ashx") ) return new LookupValuesHandler(context);            
        if ( path.Contains("images.ashx") ) return new PersonaImageHandler(context);            
        if ( path.Contains("kanbandata.ashx") ) return new KanbanCommandHandler(context);            
        if ( path.Contains("licenses.ashx") ) return new LicenseCheckHandler(context);

        return null;
	}
}
