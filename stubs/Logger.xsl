<?xml version="1.0" encoding="utf-8"?>
<!-- Stand-in for the LATTE logging library's stylesheet: shows a log written by stubs/Logger.cs as a table. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:template match="/Log">
    <html>
      <head><title><xsl:value-of select="@application"/> log</title></head>
      <body>
        <h3><xsl:value-of select="@application"/> <xsl:text> </xsl:text> <xsl:value-of select="@version"/></h3>
        <table border="1">
          <tr><th>Kind</th><th>Time</th><th>Code</th><th>Text</th></tr>
          <xsl:for-each select="Entry">
            <tr>
              <td><xsl:value-of select="@kind"/></td>
              <td><xsl:value-of select="@time"/></td>
              <td><xsl:value-of select="@code"/></td>
              <td><pre><xsl:value-of select="."/></pre></td>
            </tr>
          </xsl:for-each>
        </table>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
