<%@ Page Language="C#" %>
<%@ Register TagPrefix="poll" Namespace="Microsoft" Assembly="Vote" %>
<html>
<body>
	<form runat="server">
		<poll:Vote id="LanguagePoll" runat="server" Path="poll.xml" AllowMultipleVote="true" />
	</form>
</body>
</html>
