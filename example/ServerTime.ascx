<%@ Control Language="C#" %>
<p class="server-time">Server time: <%= DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") %></p>
