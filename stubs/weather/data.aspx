<%@ Page Language="C#" ContentType="text/xml" %><%= WeatherService.Data(Request.QueryString["wealocations"], Request.QueryString["weadegreetype"], Request.QueryString["culture"]) %>
