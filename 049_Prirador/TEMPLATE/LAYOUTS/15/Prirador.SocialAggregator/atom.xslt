<?xml version="1.0" encoding="utf-8"?>
<!-- One RSS/Atom item (with the source's configuration beside it) as a list entry. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" />
  <xsl:param name="displaySourceName" />
  <xsl:template match="/">
    <xsl:variable name="item" select="(//*[local-name()='item' or local-name()='entry'])[1]" />
    <li class="prirador-feed-item">
      <a href="{($item/*[local-name()='link']/@href | $item/*[local-name()='link'][not(@href)])[1]}"><xsl:value-of select="$item/*[local-name()='title']" /></a>
      <span class="prirador-feed-source"><xsl:value-of select="$displaySourceName" /></span>
      <div class="prirador-feed-summary"><xsl:value-of select="$item/*[local-name()='summary' or local-name()='description']" disable-output-escaping="yes" /></div>
    </li>
  </xsl:template>
</xsl:stylesheet>
