<%@ Page Language="C#" ContentType="text/xml" %><%= WeatherService.Rss(Request.QueryString["p"] ?? Request.QueryString["w"], Request.QueryString["u"]) %>
