<?xml version="1.0" encoding="utf-8"?>
<!-- One tweet (with the source's configuration beside it) as a list entry. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:param name="displaySourceName" />
  <xsl:template match="/">
    <li class="prirador-feed-item prirador-tweet">
      <b><xsl:value-of select="$displaySourceName" /></b><xsl:text> </xsl:text><xsl:value-of select="//TwitterStatus/Text" />
    </li>
  </xsl:template>
</xsl:stylesheet>
