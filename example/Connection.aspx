<%@ Page Language="C#" %>
<%@ Register TagPrefix="poll" Namespace="Microsoft" Assembly="Vote" %>
<html>
<body>
	<form runat="server">
		<poll:Vote id="EditorPoll" runat="server" Path="editor.xml" ConnectionString="<%$ AppSettings:PollConnection %>" />
	</form>
</body>
</html>
