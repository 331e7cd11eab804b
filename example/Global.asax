<%@ Application Language="C#" %>
<script runat="server">
    // Windows sign-in's part: nginx checks the password and hands on the name; Mono does not set the user.
    void Application_AuthenticateRequest(object sender, EventArgs e)
    {
        string user = Request.ServerVariables["REMOTE_USER"];
        if (!String.IsNullOrEmpty(user))
            Context.User = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(user, "Basic"), new string[0]);
    }
</script>
