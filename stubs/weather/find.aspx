<%@ Page Language="C#" ContentType="text/xml" %><%= WeatherService.Find(Request.QueryString["weasearchstr"]) %>
