<%@ Application Inherits="ExtMVCOne.MvcApplication" Language="C#" %>
